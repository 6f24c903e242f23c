/*
 * Signaling message that ends the given session with a stated reason.
 */
using CyvaRex.Core.Sessions;

namespace CyvaRex.Core.Protocol;

public sealed record EndSessionMessage(string SessionId, SessionEndReason Reason)
    : SignalingMessage;
