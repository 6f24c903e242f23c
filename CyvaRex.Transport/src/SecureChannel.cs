using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyvaRex.Core.Protocol;
using CyvaRex.Security.Identity;

namespace CyvaRex.Transport;

/// <summary>
/// TLS de ponta a ponta sobre a retransmissão. O host é o servidor TLS e quem assiste é o cliente;
/// cada lado apresenta um certificado feito da chave do seu computador, e o outro só é aceito se a
/// SPKI do certificado dele for a que o servidor de sinalização anunciou. Uma vez estabelecido, o
/// canal é dono do stream por baixo.
/// </summary>
public sealed class SecureChannel : IAsyncDisposable
{
    private readonly SslStream _ssl;
    private readonly X509Certificate2 _certificate;

    private SecureChannel(SslStream ssl, X509Certificate2 certificate)
    {
        _ssl = ssl;
        _certificate = certificate;
    }

    public Stream Stream => _ssl;

    public SslProtocols Protocol => _ssl.SslProtocol;

    public static async Task<SecureChannel> EstablishAsync(Stream stream, SessionRole role, DeviceIdentity identity,
        byte[] peerSpki, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var certificate = identity.CreateCertificate(DateTimeOffset.UtcNow);
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        bool IsPeer(object _, X509Certificate? cert, X509Chain? __, SslPolicyErrors ___) =>
            cert is X509Certificate2 peer
            && CryptographicOperations.FixedTimeEquals(peer.PublicKey.ExportSubjectPublicKeyInfo(), peerSpki);
        try
        {
            if (role == SessionRole.Host)
            {
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = IsPeer,
                }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "cyvarex-peer",
                    ClientCertificateContext = SslStreamCertificateContext.Create(certificate, null),
                    RemoteCertificateValidationCallback = IsPeer,
                }, cancellationToken).ConfigureAwait(false);
            }
            return new SecureChannel(ssl, certificate);
        }
        catch
        {
            // O stream por baixo continua de quem chamou: só o certificado é descartado aqui.
            certificate.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _ssl.DisposeAsync().ConfigureAwait(false);
        _certificate.Dispose();
    }
}
