using System.Security.Cryptography;
using System.Text;

namespace CyvaRex.Security.Identity;

/// <summary>
/// Protege segredos com a DPAPI do Windows. O propósito entra como entropia adicional, de modo que um
/// segredo protegido para um uso não se abre com o protetor de outro.
/// </summary>
public sealed class DpapiSecretProtector(DataProtectionScope scope, string purpose)
{
    private readonly byte[] _entropy = Encoding.UTF8.GetBytes(purpose);

    public byte[] Protect(byte[] secret) => ProtectedData.Protect(secret, _entropy, scope);

    /// <summary>Lança <see cref="CryptographicException"/> se o dado não foi protegido por este escopo e propósito.</summary>
    public byte[] Unprotect(byte[] protectedSecret) => ProtectedData.Unprotect(protectedSecret, _entropy, scope);
}
