using System.Security.Cryptography;
using System.Text;

namespace CyvaRex.Security.Access;

/// <summary>
/// O código de acesso só sai da máquina como SHA-256 em base64: o servidor compara o hash do código
/// que o técnico digita com o hash publicado.
/// </summary>
public static class AccessCodeHashing
{
    public static string ComputeBase64(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
    }
}
