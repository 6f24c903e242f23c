using CyvaRex.Core.Protocol;
using CyvaRex.Security.Credentials;

namespace CyvaRex.Agent;

/// <summary>
/// Decide se um pedido de acesso entra sem ninguém do outro lado para confirmar:
/// a política tem de estar activa, o técnico permitido e a palavra-passe certa,
/// e depois de falhas seguidas o acesso fica trancado por um tempo.
/// </summary>
public sealed class UnattendedGate(AgentSettingsStore settings, TimeProvider time)
{
    /// <summary>Tentativas falhas seguidas antes de trancar temporariamente.</summary>
    public const int MaxFailures = 5;

    /// <summary>
    /// Quanto dura o trancamento depois de <see cref="MaxFailures"/> erros seguidos.
    /// </summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    private int _failures;
    private DateTimeOffset _lockedUntil;

    /// <summary>Confere se o acesso pedido entra sem ninguém do outro lado para confirmar.</summary>
    public UnattendedDecision Verify(SessionAuthorizedMessage authorization, string? password)
    {
        ArgumentNullException.ThrowIfNull(authorization);

        var current = settings.Current;
        // This is checked before the lockout, so a disabled policy answers Disabled even during a
        // lockout.
        if (!current.UnattendedEnabled || string.IsNullOrEmpty(current.UnattendedPasswordHash))
            return UnattendedDecision.Disabled;

        lock (_gate)
        {
            // _lockedUntil starts at its default minimum value, so a new gate is not locked.
            if (time.GetUtcNow() < _lockedUntil)
                return UnattendedDecision.LockedOut;
        }

        // The name is trimmed and lowercased to match the lowercase list, and the comparison below
        // is ordinal.
        var technician = authorization.TechnicianEmail?.Trim().ToLowerInvariant();
        if (current.UnattendedTechnicians.Count > 0
            && (technician == null || !current.UnattendedTechnicians.Contains(technician, StringComparer.Ordinal)))
        {
            // Não conta como tentativa de palavra-passe: o técnico certo pode vir
            // logo depois e não estourar o limite por tabela de quem veio antes.
            return UnattendedDecision.TechnicianNotAllowed;
        }

        // The hash check runs outside the lock, so a slow verification does not hold up other
        // requests.
        var accepted = PasswordHasher.Verify(password ?? string.Empty, current.UnattendedPasswordHash);

        lock (_gate)
        {
            // A lockout set by another request while this hash was being checked holds here too.
            if (time.GetUtcNow() < _lockedUntil)
                return UnattendedDecision.LockedOut;

            if (accepted)
            {
                // Any correct password clears the count, so failures only add up when they come in
                // a row.
                _failures = 0;
                return UnattendedDecision.Accepted;
            }

            // The fifth wrong password in a row returns LockedOut at once and locks for 15
            // minutes. The count resets, so after the lockout five more failures are needed to
            // lock again.
            if (++_failures >= MaxFailures)
            {
                _failures = 0;
                _lockedUntil = time.GetUtcNow() + LockoutDuration;
                return UnattendedDecision.LockedOut;
            }
        }

        return UnattendedDecision.WrongPassword;
    }
}

/// <summary>Resposta do <see cref="UnattendedGate"/> a um pedido de acesso sem ninguém do outro lado.</summary>
public enum UnattendedDecision
{
    Accepted,
    Disabled,
    LockedOut,
    TechnicianNotAllowed,
    WrongPassword,
}
