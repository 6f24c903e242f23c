/*
 * Checks access-code normalization, display and expiry, and DeviceId check-digit generation,
 * display and parsing, all as pure functions of their input and a given clock.
 */
using CyvaRex.Core.Access;
using CyvaRex.Core.Identity;

namespace CyvaRex.Tests.Core;

public class AccessAndIdentityTests
{
    /// <summary>
    /// Lowercase i and l read as 1 and o as 0, so the typed il0o becomes 1100, and spaces and
    /// hyphens are dropped. A letter outside the accepted set, or nothing but blanks, yields null
    /// instead of an exception.
    /// </summary>
    [Theory]
    [InlineData("abcd-1234", "ABCD1234")]
    [InlineData(" il0o 5678", "1100" + "5678")]
    [InlineData("ABCU1234", null)]
    [InlineData("   ", null)]
    public void AccessCode_normalizes_typed_input(string input, string? expected) =>
        Assert.Equal(expected, AccessCodePolicy.Normalize(input));

    [Fact]
    public void AccessCode_displays_grouped_and_expires_at_its_deadline()
    {
        var issued = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var code = new AccessCode("ABCD1234", issued, issued + AccessCodePolicy.Default.Lifetime);

        Assert.Equal("ABCD-1234", code.Display);
        // Forty bits over eight characters is five bits per character.
        Assert.Equal(40, AccessCodePolicy.Default.EntropyBits);
        // The default lifetime is ten minutes: one minute remains at minute nine, the code counts
        // as expired exactly at its deadline, and Remaining clamps to zero after that.
        Assert.False(code.IsExpired(issued.AddMinutes(9)));
        Assert.Equal(TimeSpan.FromMinutes(1), code.Remaining(issued.AddMinutes(9)));
        Assert.True(code.IsExpired(issued.AddMinutes(10)));
        Assert.Equal(TimeSpan.Zero, code.Remaining(issued.AddMinutes(11)));
    }

    [Fact]
    public void DeviceId_gets_a_luhn_check_digit_and_parses_its_display_form()
    {
        var id = DeviceId.FromBody(123456789);

        // Luhn over 123456789: doubling every other digit from the right gives 9,8,5,6,1,4,6,2,2,
        // which sum to 43, so the check digit is 7.
        Assert.Equal("1234567897", id.Value);
        Assert.Equal("123 456 7897", id.ToDisplayString());
        // Parsing ignores hyphens, dots and a no-break space between digit groups.
        Assert.True(DeviceId.TryParse("123-456.789\u00A07", out var parsed));
        Assert.Equal(id, parsed);
    }

    [Theory]
    [InlineData("1234567890")] // verificador errado
    [InlineData("0234567897")] // começa com zero
    [InlineData("123456789")]  // curto
    [InlineData("12345A7897")]
    public void DeviceId_refuses_bad_input(string input) => Assert.False(DeviceId.TryParse(input, out _));

    [Fact]
    public void DeviceId_body_out_of_range_throws() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => DeviceId.FromBody(99_999_999));
}
