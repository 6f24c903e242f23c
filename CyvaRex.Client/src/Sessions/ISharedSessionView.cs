using System.Diagnostics;
using CyvaRex.Core.Identity;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Sessions;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;

namespace CyvaRex.Client.Sessions;

/// <summary>O que o aviso de compartilhamento mostra de uma sessão em que este computador é acessado.</summary>
public interface ISharedSessionView
{
    string PeerDisplay { get; }
    bool FilesAllowed { get; }
    SessionState CurrentState { get; }
    bool IsUnattended { get; }
    bool CanControl { get; }
    /// <summary>O controle alcança também as janelas de administrador.</summary>
    bool IsElevated { get; }
    TimeSpan Elapsed { get; }
    Task EndAsync();
}

/// <summary>Sessão compartilhada por este próprio programa.</summary>
public sealed class HostSessionView(HostSession session) : ISharedSessionView
{
    public string PeerDisplay => session.PeerDisplay;
    public bool FilesAllowed => session.Permissions.IsGranted(SessionPermissions.FileTransfer);
    public SessionState CurrentState => session.State.State;
    public bool IsUnattended => session.IsUnattended;
    public bool CanControl => session.CanControl;
    // A entrada é injetada por este processo: só alcança janelas elevadas se ele também for.
    public bool IsElevated => Environment.IsPrivilegedProcess;
    public TimeSpan Elapsed => session.Elapsed;
    public Task EndAsync() => session.EndAsync(SessionEndReason.LocalUserEnded);
}

/// <summary>Sessão conduzida pelo serviço ÁgilDesk: a interface só espelha o que ele informa.</summary>
public sealed class AgentSessionView(SharedSessionStarted started, Func<string, Task> end) : ISharedSessionView
{
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private bool _ended;

    public string PeerDisplay =>
        DeviceId.TryParse(started.PeerDeviceId, out var id) && id is not null ? id.ToDisplayString() : started.PeerDeviceId;
    // No modo agente não há arquivos.
    public bool FilesAllowed => false;
    public SessionState CurrentState => _ended ? SessionState.Closed : SessionState.Connected;
    public bool IsUnattended => started.Unattended;
    public bool CanControl => ((SessionPermissions)started.Permissions).HasFlag(SessionPermissions.ControlInput);
    public bool IsElevated => started.Elevated;
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_startedAt);
    public Task EndAsync() => end(started.SessionId);

    /// <summary>O serviço avisou o fim da sessão.</summary>
    public void MarkEnded() => _ended = true;
}
