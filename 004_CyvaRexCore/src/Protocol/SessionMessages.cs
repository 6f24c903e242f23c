using System;

namespace CyvaRex.Core.Protocol;

/// <summary>
/// 邀請端要求對某在線設備發起 session。
/// Inviter wants to open a session with a target online device.
/// </summary>
public sealed record RequestSessionMessage(
    string RequestId,
    string TargetDeviceId,
    int Permissions) : SignalingMessage;

/// <summary>
/// Server 已收到邀請，正在等候被邀方決定接受或拒絕。
/// Server has accepted the invite and is waiting for the target's decision.
/// </summary>
public sealed record SessionPendingMessage(
    string RequestId,
    string SessionId,
    DateTimeOffset ExpiresAt) : SignalingMessage;

/// <summary>
/// 邀請失敗或已取消。
/// The session invite failed or was cancelled.
/// </summary>
public sealed record SessionFailedMessage(
    string RequestId,
    string Reason) : SignalingMessage;

/// <summary>
/// 被邀請端收到 server 發來的來電通知。
/// The target device receives an incoming session notification.
/// </summary>
public sealed record IncomingSessionMessage(
    string SessionId,
    string FromDeviceId,
    string FromFriendlyName,
    string FromFingerprint,
    int Permissions,
    DateTimeOffset ExpiresAt) : SignalingMessage;

/// <summary>
/// 被邀請端回覆接受或拒絕。
/// The target device responds to the incoming session.
/// </summary>
public sealed record RespondSessionMessage(
    string SessionId,
    bool Accept,
    int GrantedPermissions) : SignalingMessage;

/// <summary>
/// 雙方都授權後，server 發 session 連線資訊。
/// After both parties authorize, the server issues session connection details.
/// </summary>
public sealed record SessionAuthorizedMessage(
    string SessionId,
    SessionRole Role,
    string PeerDeviceId,
    string PeerPublicKeySpki,
    int GrantedPermissions,
    string RelayUrl,
    string RelayToken) : SignalingMessage;

/// <summary>
/// 任一方可取消尚未 active 的 session。
/// Either side may cancel a session that has not yet become active.
/// </summary>
public sealed record CancelSessionMessage(
    string SessionId) : SignalingMessage;
