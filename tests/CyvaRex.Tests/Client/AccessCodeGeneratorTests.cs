/*
 * Generates twenty codes from a policy with length 12 and a three-minute lifetime. Each code must
 * have that length, already be in normalized form, be issued during the test and expire exactly
 * one lifetime later. The codes must also not all be the same.
 */
using CyvaRex.Core.Access;
using CyvaRex.Security.Access;

namespace CyvaRex.Tests.Client;

public class AccessCodeGeneratorTests
{
    [Fact]
    public void Draws_a_code_of_the_policy_length_and_alphabet_valid_for_its_lifetime()
    {
        var policy = AccessCodePolicy.Default with { Length = 12, Lifetime = TimeSpan.FromMinutes(3) };
        var before = DateTimeOffset.UtcNow;
        var codes = Enumerable.Range(0, 20).Select(_ => new AccessCodeGenerator(policy, TimeProvider.System).Generate()).ToList();

        Assert.All(codes, c =>
        {
            Assert.Equal(12, c.Value.Length);
            Assert.Equal(c.Value, AccessCodePolicy.Normalize(c.Value));
            Assert.InRange(c.IssuedAt, before, DateTimeOffset.UtcNow);
            Assert.Equal(TimeSpan.FromMinutes(3), c.ExpiresAt - c.IssuedAt);
        });
        Assert.True(codes.Select(c => c.Value).Distinct().Count() > 1);
    }
}
