namespace CyvaRex.Core.Protocol;

/// <summary>Canceling a pending approval.</summary>
public sealed record CancelSessionMessage(string SessionId) : SignalingMessage;
