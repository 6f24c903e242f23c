using CyvaRex.Core.Sessions;

namespace CyvaRex.Core.Protocol;

/// <summary>The server-authoritative end of a session.</summary>
public sealed record SessionEndedMessage(string SessionId, SessionEndReason Reason)
    : SignalingMessage;
