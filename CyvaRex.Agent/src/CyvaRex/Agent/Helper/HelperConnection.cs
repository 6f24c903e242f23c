using CyvaRex.Sharing.Agent;

namespace CyvaRex.Agent.Helper;

/// <summary>
/// Conexão aberta com o auxiliar de uma sessão: o pipe de mensagens, o processo do
/// auxiliar, sua sessão e o token associado.
/// </summary>
public sealed class HelperConnection
{
    private readonly FramedPipe _pipe;

    public HelperConnection(FramedPipe pipe, int processId, int sessionId, Native.HelperToken token)
    {
        _pipe = pipe;
        ProcessId = processId;
        SessionId = sessionId;
        Token = token;
    }

    /// <summary>PID do auxiliar.</summary>
    public int ProcessId { get; }

    /// <summary>Sessão do auxiliar.</summary>
    public int SessionId { get; }

    /// <summary>Token associado ao auxiliar.</summary>
    public Native.HelperToken? Token { get; }

    /// <summary>
    /// A null payload is sent as an empty array, so messages without a body need no argument.
    /// </summary>
    public Task SendAsync(HelperMessageType type, byte[]? payload = null) =>
        _pipe.SendAsync((byte)type, payload ?? Array.Empty<byte>());

    /// <summary>
    /// Exposes the raw pipe only inside this assembly. Outside callers send through SendAsync.
    /// </summary>
    internal FramedPipe Pipe => _pipe;
}
