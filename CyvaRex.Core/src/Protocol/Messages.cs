using System.Text.Json.Serialization;

namespace CyvaRex.Core.Protocol;

// Accounts client → server. Login uses either an email/user-id + password
// pair or a stored auth token.
public sealed record LoginMessage(string Email, string Password) : SignalingMessage;

/// <summary>
/// The alternative to a credentials login, with a stored token in place of the email and password.
/// </summary>
public sealed record ResumeLoginMessage(string Token) : SignalingMessage;
/// <summary>
/// Carries no data; the message type alone is the request.
/// </summary>
public sealed record LogoutMessage : SignalingMessage;

// Server → client response to a LoginMessage or ResumeLoginMessage. The
// account's role is included on success.
public sealed record LoginResultMessage(
    bool Success,
    string? Token = null,
    DateTimeOffset? ExpiresAt = null,
    string? Email = null,
    string? DisplayName = null,
    string? Error = null,
    string? Role = null) : SignalingMessage;

public sealed record SignedOutMessage(string Reason) : SignalingMessage;

// Account registration (server-side, request/response).
public sealed record SignupMessage(string Email, string DisplayName, string Password) : SignalingMessage;
/// <summary>
/// Error is optional and defaults to null.
/// </summary>
public sealed record SignupResultMessage(bool Success, string? Error = null) : SignalingMessage;
// Confirm an email registration by the code emailed to it.
public sealed record ConfirmSignupMessage(string Email, string Code) : SignalingMessage;

// One-time access code (device id). The client publishes only a base64
// hash of the code, never the code itself.
public sealed record PublishAccessCodeMessage(string CodeHashBase64, DateTimeOffset ExpiresAt) : SignalingMessage;
/// <summary>
/// Carries no hash or expiry, so the request cannot single out one published code.
/// </summary>
public sealed record RevokeAccessCodeMessage : SignalingMessage;

// Toggles whether the logged-in user is flagged available for unattended
// (by-user-id) connections.
public sealed record PublishUnattendedMessage(bool Enabled) : SignalingMessage;
