using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyvaRex.Core.Identity;

namespace CyvaRex.Security.Identity;

/// <summary>
/// Identidade do computador: um par de chaves ECDSA P-256. O <see cref="Id"/> é derivado do hash da
/// chave pública (SPKI), de modo que só quem tem a chave privada prova posse do ID (challenge assinado
/// na sinalização, certificado TLS entre os pares).
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa _key;

    private DeviceIdentity(ECDsa key, DateTimeOffset createdAt)
    {
        _key = key;
        CreatedAt = createdAt;
        PublicKeySpki = key.ExportSubjectPublicKeyInfo();
        Id = DeriveId(PublicKeySpki);
        Fingerprint = ComputeFingerprint(PublicKeySpki);
    }

    public DeviceId Id { get; }

    /// <summary>SHA-256 da SPKI em hexadecimal, agrupado para leitura ("AB12-CD34-…", 8 grupos).</summary>
    public string Fingerprint { get; }

    /// <summary>Chave pública em DER (SubjectPublicKeyInfo).</summary>
    public byte[] PublicKeySpki { get; }

    public string PublicKeySpkiBase64 => Convert.ToBase64String(PublicKeySpki);

    public DateTimeOffset CreatedAt { get; }

    public static DeviceIdentity CreateNew(DateTimeOffset now) =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256), now);

    /// <summary>Importa uma chave privada PKCS#8; lança <see cref="CryptographicException"/> se inválida.</summary>
    public static DeviceIdentity ImportPkcs8(byte[] pkcs8, DateTimeOffset createdAt)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            if (key.KeySize != 256)
                throw new CryptographicException("A identidade do computador deve ser uma chave P-256.");
            return new DeviceIdentity(key, createdAt);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>A chave privada em PKCS#8, para ser guardada (protegida) ou entregue ao serviço.</summary>
    public byte[] ExportForMachineService() => _key.ExportPkcs8PrivateKey();

    /// <summary>Assinatura ECDSA P-256 / SHA-256 no formato IEEE P1363.</summary>
    public byte[] Sign(byte[] data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Confere uma assinatura de <see cref="Sign"/> contra a SPKI anunciada.</summary>
    public static bool Verify(byte[] publicKeySpki, byte[] data, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Certificado autoassinado desta chave, com a chave privada, para o TLS entre os pares.</summary>
    public X509Certificate2 CreateCertificate(DateTimeOffset now)
    {
        var request = new CertificateRequest($"CN={Id.Value}", _key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        // Recarregado como PKCS#12 para que o SslStream use a chave privada em qualquer plataforma.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>O ID de 10 dígitos que corresponde a uma SPKI: o servidor confere o mesmo cálculo.</summary>
    public static DeviceId DeriveId(byte[] publicKeySpki)
    {
        var hash = SHA256.HashData(publicKeySpki);
        var range = DeviceId.MaxBodyExclusive - DeviceId.MinBody;
        return DeviceId.FromBody(DeviceId.MinBody + BinaryPrimitives.ReadUInt64BigEndian(hash) % range);
    }

    public static string ComputeFingerprint(byte[] publicKeySpki)
    {
        var hex = Convert.ToHexString(SHA256.HashData(publicKeySpki));
        return string.Join('-', Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
    }

    public void Dispose() => _key.Dispose();
}
