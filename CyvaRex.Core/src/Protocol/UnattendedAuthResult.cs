namespace CyvaRex.Core.Protocol;

/// <summary>
/// Resposta do host à senha de acesso não supervisionado; viaja como int32 no link entre pares.
/// </summary>
public enum UnattendedAuthResult
{
    Accepted,
    WrongPassword,
    TechnicianNotAllowed,
    LockedOut,
    Disabled,
    Timeout,
}
