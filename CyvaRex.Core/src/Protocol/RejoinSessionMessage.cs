namespace CyvaRex.Core.Protocol;

/// <summary>
/// Request to rejoin an existing session.
/// </summary>
public sealed record RejoinSessionMessage(string SessionId) : SignalingMessage;
