namespace CyvaRex.Core.Permissions;

/// <summary>
/// Permissões vigentes de uma sessão. Encapsula mutação (só remoção), propaga a remoção via
/// <see cref="SessionPermissionRules"/> e dispara <see cref="Revoked"/> para que a captura de tela,
/// o envio de input e outras features parem sem precisar checar flags a cada operação.
///
/// Independente do dispatcher: a notificação é síncrona e quem reage decide a thread.
/// </summary>
public sealed class SessionPermissionSet
{
    private readonly object _gate = new();
    private SessionPermissions _granted;

    /// <summary>
    /// Rejects grants beyond what was requested and any grant that breaks a dependency pair, so the
    /// stored set always starts valid.
    /// </summary>
    public SessionPermissionSet(SessionPermissions requested, SessionPermissions accepted)
    {
        if ((accepted & ~requested) != 0)
        {
            throw new ArgumentException(
                "Não é possível conceder permissões que não foram solicitadas.", nameof(accepted));
        }

        var problems = SessionPermissionRules.Validate(accepted);
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", problems), nameof(accepted));
        }

        Requested = requested;
        _granted = accepted;
    }

    public SessionPermissions Requested { get; }

    public SessionPermissions Granted
    {
        get { lock (_gate) { return _granted; } }
    }

    public bool IsGranted(SessionPermissions permission)
    {
        lock (_gate)
        {
            // None would trivially match the mask, so it is reported as not granted.
            return permission != SessionPermissions.None && (_granted & permission) == permission;
        }
    }

    /// <summary>
    /// Revoga uma permissão e, por propagação, as que dela dependiam. Retorna o que de fato foi
    /// removido de <see cref="Granted"/>; se nada mudou, retorna <see cref="SessionPermissions.None"/>
    /// e não dispara <see cref="Revoked"/>. Só remove, nunca adiciona.
    /// </summary>
    public SessionPermissions Revoke(SessionPermissions permission)
    {
        SessionPermissions removed;

        // Computing and storing under one lock keeps concurrent revocations from losing each
        // other's cascade.
        lock (_gate)
        {
            var reduced = SessionPermissionRules.WithoutCascade(_granted, permission);
            // Only bits that were actually present; revoking an already-missing bit yields None.
            removed = _granted & ~reduced;
            _granted = reduced;
        }

        // Raised outside the lock so handlers can call back into this object without deadlocking.
        if (removed != SessionPermissions.None)
        {
            Revoked?.Invoke(this, removed);
        }

        return removed;
    }

    /// <summary>Encerramento: zera tudo o que ainda estava vigente.</summary>
    public void RevokeAll() => Revoke(SessionPermissionRules.All);

    /// <summary>Síncrono; quem assina decide em qual thread reagir. Argumento é o que de fato foi revogado.</summary>
    public event EventHandler<SessionPermissions>? Revoked;
}
