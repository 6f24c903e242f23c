using CyvaRex.Core.Sessions;

namespace CyvaRex.Core.Protocol;

/// <summary>
/// Session-end request carrying its reason; SessionEnded is the host-side counterpart with the same
/// shape.
/// </summary>
public sealed record EndSessionMessage(
    string SessionId,
    SessionEndReason Reason) : SignalingMessage;

/// <summary>Sessão encerrou do lado do host.</summary>
public sealed record SessionEndedMessage(
    string SessionId,
    SessionEndReason Reason) : SignalingMessage;

/// <summary>Reentrada automática após a rede voltar: permite apenas recuperar a identidade da sessão.</summary>
public sealed record RejoinSessionMessage(
    string SessionId) : SignalingMessage;
