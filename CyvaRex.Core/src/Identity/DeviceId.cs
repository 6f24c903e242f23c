using System.Globalization;

namespace CyvaRex.Core.Identity;

/// <summary>
/// ID de dispositivo de 10 dígitos (9 de corpo + 1 verificador Luhn). Record imutável de valor.
/// Faixa do corpo: 100000000..999999999; o verificador é o menor d que torna o ID inteiro Luhn-válido.
/// </summary>
public sealed record DeviceId
{
    public const int BodyLength = 9;
    public const int TotalLength = 10;
    public const ulong MinBody = 100_000_000UL;
    public const ulong MaxBodyExclusive = 1_000_000_000UL;

    private readonly string _value;

    private DeviceId(string value)
    {
        _value = value;
    }

    /// <summary>Os 10 dígitos, sem separadores, incluindo o verificador no fim.</summary>
    public string Value => _value;

    /// <summary>
    /// Monta o ID a partir do corpo de 9 dígitos: faixa proibida (começa com zero, ou é menor/maior
    /// que a faixa do corpo) levanta <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static DeviceId FromBody(ulong body)
    {
        // Bodies below MinBody would need a leading zero, which TryParse rejects, so both entry
        // points agree.
        if (body is < MinBody or >= MaxBodyExclusive)
        {
            throw new ArgumentOutOfRangeException(nameof(body), body,
                "O corpo do ID deve ter 9 dígitos e não começar com zero.");
        }

        // D9 pads to nine digits and invariant culture keeps ASCII digits regardless of the
        // current culture.
        var bodyText = body.ToString("D9", CultureInfo.InvariantCulture);
        var check = Luhn.ComputeCheckDigit(bodyText);
        var full = string.Concat(bodyText, (char)('0' + check));

        return new DeviceId(full);
    }

    /// <summary>
    /// Aceita entrada com ou sem espaços, traços, pontos ou espaços não separáveis (formato de exibição,
    /// ex.: "123 456 7890"), mas exige exatamente 10 dígitos sem letras. Contagem diferente de 10,
    /// qualquer outro caractere e verificador errado retornam false sem lançar. ID começando com zero
    /// é rejeitado, mesmo com Luhn válido: a mesma invariante de <see cref="FromBody"/>.
    /// </summary>
    public static bool TryParse(string? input, out DeviceId? id)
    {
        id = null;

        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Fixed ten-slot buffer; the count check below stops an eleventh digit from writing past
        // it.
        Span<char> span = stackalloc char[TotalLength];
        var count = 0;

        foreach (var c in input)
        {
            if (IsSeparator(c))
            {
                continue;
            }

            // Fails as soon as a non-digit, non-separator appears or the eleventh digit arrives,
            // so long inputs stop early.
            if (!char.IsAsciiDigit(c) || count == TotalLength)
            {
                return false;
            }

            span[count] = c;
            count++;
        }

        // Leading zero rejected to match FromBody's body range, even when the checksum holds.
        if (count != TotalLength || span[0] == '0' || !Luhn.IsValid(span))
        {
            return false;
        }

        id = new DeviceId(new string(span));
        return true;
    }

    /// <summary>Formato de exibição em grupos 3-3-4 separados por espaço: "123 456 7890".</summary>
    public string ToDisplayString() => $"{Value[..3]} {Value[3..6]} {Value[6..]}";

    /// <summary>
    /// Overridden so logging or string interpolation shows the grouped form, not the record's
    /// default listing.
    /// </summary>
    public override string ToString() => ToDisplayString();

    /// <summary>
    /// Non-breaking space is accepted because copied display text may contain it.
    /// </summary>
    private static bool IsSeparator(char c) =>
        c is ' ' or '-' or '.' or '\u00A0';
}
