using System.Security.Cryptography;
using CyvaRex.Core.Access;

namespace CyvaRex.Security.Access;

/// <summary>
/// Sorteia o código temporário com o gerador criptográfico: <see cref="AccessCodePolicy.Length"/>
/// símbolos do alfabeto da política, válido de agora até agora + <see cref="AccessCodePolicy.Lifetime"/>.
/// </summary>
public sealed class AccessCodeGenerator(AccessCodePolicy policy, TimeProvider time)
{
    public AccessCode Generate()
    {
        var now = time.GetUtcNow();
        return new AccessCode(RandomNumberGenerator.GetString(AccessCodePolicy.Alphabet, policy.Length), now, now + policy.Lifetime);
    }
}
