namespace CyvaRex.Core.Permissions;

using System;

/// <summary>
/// Permission state of the active session. Thread-safe.
/// Revocation takes effect atomically: after `Revoke` returns, every consumer
/// observes the new value, with no "permission gap".
/// </summary>
public sealed class SessionPermissionSet
{
    private readonly object _gate = new();
    private SessionPermissions _granted;

    public SessionPermissionSet(SessionPermissions requested, SessionPermissions accepted)
    {
        // Accepted must be a subset of requested and pass Validate, so a set never starts with
        // unknown bits or broken dependencies.
        if ((accepted & ~requested) != 0)
        {
            throw new ArgumentException("Não é possível conceder permissões que não foram solicitadas.", nameof(accepted));
        }

        var issues = SessionPermissionRules.Validate(accepted);
        if (issues.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", issues), nameof(accepted));
        }

        Requested = requested;
        _granted = accepted;
    }

    public SessionPermissions Requested { get; }

    public SessionPermissions Granted
    {
        get
        {
            lock (_gate)
            {
                return _granted;
            }
        }
    }

    public bool IsGranted(SessionPermissions permission)
    {
        lock (_gate)
        {
            // None is never reported as granted, and a combined value needs every one of its bits.
            return permission != SessionPermissions.None && (_granted & permission) == permission;
        }
    }

    /// <summary>
    /// Revokes <paramref name="permission"/> (and dependent permissions).
    /// Returns the set actually revoked.
    /// </summary>
    public SessionPermissions Revoke(SessionPermissions permission)
    {
        SessionPermissions revoked;

        lock (_gate)
        {
            // Computing next and revoked under one lock means concurrent calls each report only
            // the bits they removed themselves.
            var next = SessionPermissionRules.WithoutCascade(_granted, permission);
            revoked = _granted & ~next;
            _granted = next;
        }

        // Raised after the lock is released, and only when something was removed.
        if (revoked != SessionPermissions.None)
        {
            Revoked?.Invoke(this, revoked);
        }

        return revoked;
    }

    public void RevokeAll()
    {
        // Every known flag is passed, so Granted ends at None.
        Revoke(SessionPermissionRules.All);
    }

    public event EventHandler<SessionPermissions>? Revoked;
}
