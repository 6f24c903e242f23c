using System.Collections.Frozen;

namespace CyvaRex.Core.Sessions;

/// <summary>Transição inválida de estado (bug do chamador — nunca falha do usuário).</summary>
public sealed class InvalidSessionTransitionException : InvalidOperationException
{
    public SessionState From { get; }
    public SessionState To { get; }

    public InvalidSessionTransitionException(SessionState from, SessionState to)
        : base($"Transição de sessão inválida: {from} → {to}.")
    {
        From = from;
        To = to;
    }
}

/// <summary>Registro de uma mudança de estado.</summary>
public sealed record SessionStateChange(
    SessionState From,
    SessionState To,
    SessionEndReason Reason,
    DateTimeOffset At);

/// <summary>
/// A máquina de estados da sessão. Toda transição passa aqui e é
/// registrada com o motivo. Há uma tabela das transições
/// permitidas: tudo o mais é inválido. A máquina é thread-safe (um lock curto;
/// o evento StateChanged é disparado fora do lock).
/// </summary>
public sealed class SessionStateMachine
{
    /// <summary>Transições permitidas — término pode ser imposto por
    /// qualquer um dos dois lados (Closing) por motivo explícito.</summary>
    private static readonly FrozenDictionary<SessionState, SessionState[]> Allowed =
        new Dictionary<SessionState, SessionState[]>
        {
            [SessionState.Disconnected] = [SessionState.Requesting, SessionState.Authenticating],
            [SessionState.Requesting] = [SessionState.AwaitingAuthorization, SessionState.Authenticating,
                SessionState.Closing, SessionState.Failed],
            [SessionState.AwaitingAuthorization] = [SessionState.Authenticating, SessionState.Closing,
                SessionState.Closed, SessionState.Failed],
            [SessionState.Authenticating] = [SessionState.Establishing, SessionState.Closing, SessionState.Failed],
            [SessionState.Establishing] = [SessionState.Connected, SessionState.Closing, SessionState.Failed],
            [SessionState.Connected] = [SessionState.Reconnecting, SessionState.Closing, SessionState.Failed],
            [SessionState.Reconnecting] = [SessionState.Connected, SessionState.Closing, SessionState.Failed],
            [SessionState.Closing] = [SessionState.Closed, SessionState.Failed],
            // Finais não saem — criar outra sessão é o padrão.
            [SessionState.Closed] = [],
            [SessionState.Failed] = [],
        }.ToFrozenDictionary();

    /// <summary>
    /// Serializes every write to State, EndReason and _history, and the copy made for History.
    /// State itself is read without taking it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<SessionStateChange> _history = [];
    private readonly TimeProvider _time;

    /// <summary>
    /// A supplied TimeProvider sets the At timestamps of the history entries. Passing null uses the
    /// system clock.
    /// </summary>
    public SessionStateMachine(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public SessionState State { get; private set; } = SessionState.Disconnected;
    public SessionEndReason EndReason { get; private set; } = SessionEndReason.None;

    /// <summary>Histórico completo de transições desta sessão.</summary>
    public IReadOnlyList<SessionStateChange> History
    {
        // Returns a copy taken under the lock, so callers can enumerate it while transitions
        // continue. Each read allocates a new list.
        get { lock (_gate) return [.. _history]; }
    }

    /// <summary>Estados finais (a página de Sessão deve sair).</summary>
    public bool IsTerminal => State is SessionState.Closed or SessionState.Failed;

    /// <summary>True só enquanto a mídia pode circular (Connected);
    /// durante a recuperação o vídeo congela mas não encerra.
    /// </summary>
    public bool IsMediaAllowed => State == SessionState.Connected;

    /// <summary>Dispara a cada transição (fora do lock).</summary>
    public event EventHandler<SessionStateChange>? StateChanged;

    /// <summary>Tenta a transição. Retorna false se inválida.</summary>
    public bool TryTransitionTo(SessionState to, SessionEndReason reason = SessionEndReason.None)
    {
        SessionStateChange change;
        lock (_gate)
        {
            // A transition to the same state is rejected too, since no state lists itself as a
            // target. For example, Connected to Connected returns false.
            if (!IsAllowed(State, to)) return false;
            // Only the first non-None reason is kept. Closing with NetworkLost followed by Failed
            // with Error leaves EndReason as NetworkLost, while each history entry keeps its own
            // reason.
            if (reason != SessionEndReason.None && EndReason == SessionEndReason.None)
                EndReason = reason;

            // From is read inside the lock, so the recorded From always matches the state actually
            // left.
            change = new SessionStateChange(State, to, reason, _time.GetUtcNow());
            State = to;
            _history.Add(change);
        }

        // Raised after the lock is released, so a handler can call back into the machine without
        // deadlocking. A handler may then find State already moved past this change.
        StateChanged?.Invoke(this, change);
        return true;
    }

    /// <summary>Como <see cref="TryTransitionTo"/> mas lança se inválida.</summary>
    public void TransitionTo(SessionState to, SessionEndReason reason = SessionEndReason.None)
    {
        if (!TryTransitionTo(to, reason))
            throw new InvalidSessionTransitionException(State, to);
    }

    public static bool IsAllowed(SessionState from, SessionState to)
    {
        // A state missing from the table counts as having no allowed targets. A linear scan is
        // enough because no state has more than four targets.
        return Allowed.TryGetValue(from, out var targets) && Array.IndexOf(targets, to) >= 0;
    }
}
