/*
 * Why a session ended; None is zero, so an unset value reads as None.
 */
namespace CyvaRex.Core.Sessions;

public enum SessionEndReason
{
    None,
    LocalUserEnded,
    RemoteUserEnded,
    Refused,
    RequestExpired,
    Cancelled,
    AuthenticationFailed,
    NetworkLost,
    Timeout,
    PermissionRevoked,
    ProcessTerminated,
    Error,
}
