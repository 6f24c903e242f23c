using System;
using System.Text;

namespace CyvaRex.Core.Access;

public sealed record AccessCodePolicy
{
    /// <summary>
    /// Crockford-style alphabet. Excludes I, L, O, and U to prevent
    /// confusable characters in codes read aloud or typed by hand.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public int Length { get; init; } = 8;

    public TimeSpan Lifetime { get; init; } = TimeSpan.FromMinutes(10);

    public int MaxAttempts { get; init; } = 5;

    /// <summary>
    /// 32 symbols give 5 bits per character, so the default 8-character code carries 40 bits.
    /// </summary>
    public double EntropyBits => Length * Math.Log2(Alphabet.Length);

    public static AccessCodePolicy Default { get; } = new();

    // Crockford-style normalisation: drop separators, upper-case, and resolve
    // visually ambiguous characters before alphabet validation rejects them.
    public static string? Normalize(string? input)
    {
        // Null, empty or whitespace-only input yields null, the same result as an invalid
        // character.
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var builder = new StringBuilder(input.Length);

        foreach (var raw in input)
        {
            if (raw == '-' || raw == ' ')
            {
                continue;
            }

            var upper = char.ToUpperInvariant(raw);
            var resolved = upper switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => upper,
            };

            // Anything outside the alphabet, including U and punctuation other than hyphen and
            // space, makes the whole input invalid rather than being skipped.
            if (!Alphabet.Contains(resolved, StringComparison.Ordinal))
            {
                return null;
            }

            builder.Append(resolved);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only 8-character codes are split, e.g. ABCD1234 becomes ABCD-1234; other lengths are
    /// returned unchanged.
    /// </summary>
    public static string Format(string normalized) =>
        normalized.Length == 8
            ? $"{normalized[..4]}-{normalized[4..]}"
            : normalized;
}
