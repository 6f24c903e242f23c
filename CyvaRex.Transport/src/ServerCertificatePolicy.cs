using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyvaRex.Transport;

/// <summary>
/// Validação do certificado dos servidores (sinalização, retransmissão, diagnóstico). Sem pin, só uma
/// cadeia válida; com pin, o SHA-256 (hex) da SPKI do certificado precisa ser igual a ele.
/// </summary>
public static class ServerCertificatePolicy
{
    public static RemoteCertificateValidationCallback Create(string? pinSha256Hex)
    {
        if (string.IsNullOrWhiteSpace(pinSha256Hex))
            return (_, _, _, errors) => errors == SslPolicyErrors.None;

        var pin = pinSha256Hex.Trim();
        return (_, certificate, _, _) =>
        {
            if (certificate is null) return false;
            using var loaded = certificate as X509Certificate2 is null ? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()) : null;
            var spki = (loaded ?? (X509Certificate2)certificate).PublicKey.ExportSubjectPublicKeyInfo();
            return string.Equals(Convert.ToHexString(SHA256.HashData(spki)), pin, StringComparison.OrdinalIgnoreCase);
        };
    }
}
