namespace CyvaRex.Core.Protocol;

/// <summary>
/// Connection Centre flow: the requesting host asks the
/// signaling server to set up a session with a target device. The server
/// validates fingerprint match, Pending-assistance state, and (if any) the
/// 6-digit access code; checks the target side's master + session permissions;
/// then forwards one <see cref="IncomingSessionMessage"/> to the target.
///
/// Sent with <c>SignalingMessage.To</c> = the server; the server fills in the
/// source identity from the authenticated connection.
/// </summary>
public sealed record RequestSessionMessage(
    string RequestId,
    string TargetDeviceId,
    /// <summary>Requested permissions bitfield from the requesting (host) side. The UI pre-fills from cached caller grants; the user can tick more.</summary>
    int Permissions,
    /// <summary>6-digit access code. Nullable on the wire for backwards compatibility with older callers; when <see cref="Unattended"/> is <c>false</c> the server requires it to match the target's displayed code (case-sensitive). When <c>null</c>, the session falls back to the consent-dialog behaviour (policy-dependent reject).</summary>
    string? AccessCode = null,
    /// <summary>When <c>true</c> the server skips the runtime consent dialog on the target and immediately issues SessionAuthorized (assuming the target's authenticated TargetDeviceId is on its admin-configured allowlist for the requesting tech). First connections to a target are always attended regardless of this flag — the AdminConsole enforces that when adding entries. Serialised as a JSON boolean.</summary>
    bool Unattended = false) : SignalingMessage;

/// <summary>
/// Server → source tech after a <see cref="RequestSessionMessage"/>: the
/// session id has been minted and a target-side consent dialog is now opening.
/// The host's dialog uses this <c>SessionId</c> to listen for the follow-up
/// <see cref="SessionAuthorizedMessage"/> or <see cref="SessionFailedMessage"/>.
/// Unrelated to the <c>SessionRequestedMessage</c> which carries the
/// support-session code → consent prompt on the host side.
/// </summary>
public sealed record SessionPendingMessage(
    string RequestId,
    string SessionId,
    System.DateTimeOffset ExpiresAt) : SignalingMessage;

/// <summary>
/// Server → source tech when the session request was rejected before being
/// forwarded to the target. <c>Reason</c> is one of the stable strings
/// below — the client maps it to a friendly UI message:
/// fingerprint_mismatch | target_offline | target_not_accepting |
/// session_in_progress | target_denied_master | target_denied_session |
/// code_invalid.
/// </summary>
public sealed record SessionFailedMessage(
    string RequestId,
    string Reason) : SignalingMessage;

/// <summary>
/// Server → target device: "This device is about to support session
/// <c>SessionId</c>. Here's who's asking, what permissions they want, and
/// when the request expires if you don't respond." The target host shows the
/// consent dialog (tech-led) or auto-accepts (user-led) and replies with
/// <see cref="RespondSessionMessage"/>.
/// </summary>
public sealed record IncomingSessionMessage(
    string SessionId,
    string FromDeviceId,
    string FromFriendlyName,
    string FromFingerprint,
    /// <summary>Permissions the tech is asking for — UI shows them greyed-out so the target user can see what's being requested.</summary>
    int Permissions,
    System.DateTimeOffset ExpiresAt) : SignalingMessage;

/// <summary>
/// Target device → server: the consent dialog result. On accept the server
/// forwards <see cref="SessionAuthorizedMessage"/> (with role = Target) to
/// the target device and a paired authorized prompt to the source. On
/// reject / timeout the server forwards <see cref="SessionFailedMessage"/>
/// with reason <c>target_declined</c> or <c>timeout</c> to the source.
/// </summary>
public sealed record RespondSessionMessage(
    string SessionId,
    bool Accept,
    /// <summary>Permissions the target side granted (≤ requested). Ignored when <c>Accept</c> is false.</summary>
    int GrantedPermissions) : SignalingMessage;

/// <summary>
/// Server → BOTH devices once consent is confirmed (or auto-authorised for
/// user-led). One wire protocol, two roles: tells the device it has been
/// granted (or is holding) the WebRTC-side authorisation to start a session
/// with <c>PeerDeviceId</c>. The target device uses this to kick off its
/// WebRTC answer; the source device uses it to unblock its WebRTC offer.
/// Role discriminates which side has to act on it.
///
/// Also carries the technician's display name + email — plaintext on the
/// relay-mediated path because only the relay sees the metadata; in P2P
/// these would already be on direct SPKI hops.
/// </summary>
public sealed record SessionAuthorizedMessage(
    string SessionId,
    SessionRole Role,
    string PeerDeviceId,
    string PeerPublicKeySpki,
    int GrantedPermissions,
    /// <summary>Relay base URL minted by the server-side container manager. Empty if no relay is configured — peers fall back to STUN.</summary>
    string RelayUrl,
    /// <summary>Per-session relay JWT. Blank when the relay isn't using auth yet.</summary>
    string RelayToken,
    /// <summary>Best-known display name for the peer device at server time. May be stale — peers update it from the WebRTC control channel once the session is live.</summary>
    string? PeerFriendlyName = null,
    /// <summary>Technician's display name (typically email local-part) surfaced on the consent dialog and used as the host title-bar identity.</summary>
    string? TechnicianName = null,
    /// <summary>Technician's full email — authoritative identity carried in the relay JWT and exposed via <c>Controller.Identity</c>.</summary>
    string? TechnicianEmail = null,
    /// <summary><c>true</c> when the admin-configured allowlist let the server skip the runtime consent dialog. Always <c>false</c> for the first connection to a target (first-seen is always attended). Serialised as a JSON boolean. Both peers receive this flag so the host UI can render the "Connected (unattended)" status variant, the tech-side renders "Connect (unattended)".</summary>
    bool Unattended = false) : SignalingMessage;
