/*
 * Checks that PasswordHasher round-trips a password and handles malformed stored hashes, and that
 * AccessCodeHashing is deterministic per code.
 */
using CyvaRex.Security.Access;
using CyvaRex.Security.Credentials;
using Xunit;

namespace CyvaRex.Tests.Security;

public class CredentialsAndAccessTests
{
    [Fact]
    public void Password_hash_verifies_the_same_password_and_refuses_another()
    {
        var hash = PasswordHasher.Hash("correta-123");

        Assert.True(PasswordHasher.Verify("correta-123", hash));
        Assert.False(PasswordHasher.Verify("errada-123", hash));
    }

    /// <summary>
    /// Empty text, text without separators and a four-part pbkdf2 string whose salt isn't Base64
    /// all verify as false rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("texto-simples")]
    [InlineData("pbkdf2-sha256$1000$não-é-base64$AAAA")]
    public void Malformed_password_hash_is_refused(string hash) =>
        Assert.False(PasswordHasher.Verify("qualquer", hash));

    [Fact]
    public void Access_code_hash_is_stable_and_differs_between_codes()
    {
        // The same input gives the same Base64 hash, and changing the last character changes it.
        Assert.Equal(AccessCodeHashing.ComputeBase64("ABCD1234"), AccessCodeHashing.ComputeBase64("ABCD1234"));
        Assert.NotEqual(AccessCodeHashing.ComputeBase64("ABCD1234"), AccessCodeHashing.ComputeBase64("ABCD1235"));
    }
}
