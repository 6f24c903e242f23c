using System.Net.Security;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;

namespace CyvaRex.Sharing;

/// <summary>
/// A única ligação do Core ao servidor de sinalização; a troca de frames, entradas e
/// comandos nunca a usa.
/// </summary>
public interface ISessionSignaling
{
    RemoteCertificateValidationCallback CertificatePolicy { get; }

    Task NotifyEndedAsync(string sessionId, SessionEndReason reason);
    Task<SessionAuthorizedMessage?> RejoinAsync(string sessionId, TimeSpan timeout);
    void RefreshSignaling();
}
