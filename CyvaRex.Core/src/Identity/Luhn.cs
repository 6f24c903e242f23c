namespace CyvaRex.Core.Identity;

/// <summary>
/// Algoritmo de Luhn (módulo 10): a soma alternada dos dígitos, da direita para a esquerda, com o
/// dígito da posição par dobrado (e, se dobrado passa de 9, subtrai-se 9) deve dar múltiplo de 10.
/// Puro e sem estado; usado pelo gerador e pela validação dos IDs de dispositivo.
/// </summary>
public static class Luhn
{
    /// <summary>
    /// Computa o dígito verificador para uma sequência de dígitos ASCII ('0'..'9') sem o dígito
    /// verificador. A convenção segue a tradicional: nas posições usadas como base do algoritmo, o
    /// último dígito (mais à direita) é dobrado primeiro.
    /// </summary>
    public static int ComputeCheckDigit(ReadOnlySpan<char> digits)
    {
        var sum = 0;
        // The rightmost body digit is doubled because the check digit will sit to its right and
        // take the undoubled position.
        var double_ = true;

        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var value = digits[i] - '0';
            if (value is < 0 or > 9)
            {
                throw new ArgumentException("Somente dígitos são aceitos.", nameof(digits));
            }

            if (double_)
            {
                value *= 2;
                if (value > 9)
                {
                    // Same as summing the two digits of the product: 7 doubled is 14, giving 5.
                    value -= 9;
                }
            }

            sum += value;
            double_ = !double_;
        }

        // Outer modulo maps a sum already divisible by 10 to 0 instead of 10; sum 67 gives 3.
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>
    /// Verifica se uma sequência de dígitos ASCII já inclui o dígito verificador. Retorna false se a
    /// entrada contiver qualquer caractere não-dígito ou tiver menos de dois dígitos.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<char> digitsWithCheck)
    {
        // A single digit has no body to check against.
        if (digitsWithCheck.Length < 2)
        {
            return false;
        }

        // Checked here so ComputeCheckDigit's exception never escapes a validation call.
        foreach (var c in digitsWithCheck)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        var body = digitsWithCheck[..^1];
        var check = digitsWithCheck[^1] - '0';

        return ComputeCheckDigit(body) == check;
    }
}
