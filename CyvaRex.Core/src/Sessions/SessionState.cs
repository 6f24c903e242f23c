/*
 * Lifecycle states of a session; Disconnected is zero, the default.
 */
namespace CyvaRex.Core.Sessions;

public enum SessionState
{
    Disconnected,
    Requesting,
    AwaitingAuthorization,
    Authenticating,
    Establishing,
    Connected,
    Reconnecting,
    Closing,
    Closed,
    Failed,
}
