using System.Text.Json.Serialization;

namespace CyvaRex.Sharing.Agent;

// Wire protocol between the UI (client) and CyvaRex.Agent (the LocalSystem service).
// Polymorphic records with a "type" discriminator.

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(AgentStatusRequest), "status-request")]
[JsonDerivedType(typeof(AgentStatus), "status")]
[JsonDerivedType(typeof(OfferIdentity), "offer-identity")]
[JsonDerivedType(typeof(PublishCode), "publish-code")]
[JsonDerivedType(typeof(EndSharedSession), "end-session")]
[JsonDerivedType(typeof(ChangeAgentSettings), "change-settings")]
[JsonDerivedType(typeof(AgentResult), "result")]
[JsonDerivedType(typeof(SharedSessionStarted), "session-started")]
[JsonDerivedType(typeof(SharedSessionEnded), "session-ended")]
[JsonDerivedType(typeof(PresenterPointer), "pointer")]
[JsonDerivedType(typeof(SharedIncomingRequest), "incoming-request")]
[JsonDerivedType(typeof(AnswerSharedRequest), "answer-request")]
[JsonDerivedType(typeof(SharedRequestClosed), "request-closed")]
public abstract record AgentClientMessage;

/// <summary>Asks for the status of the local Agent service; answered with <see cref="AgentStatus"/>.</summary>
public sealed record AgentStatusRequest : AgentClientMessage;

/// <summary>Status of the local Agent service.</summary>
public sealed record AgentStatus(
    string? DeviceId,
    string? Fingerprint,
    bool Online,
    string? ConnectionError,
    bool NeedsIdentity,
    bool AllowElevatedControl,
    bool UnattendedEnabled,
    bool UnattendedHasPassword,
    IReadOnlyList<string> UnattendedTechnicians,
    string? ServiceVersion) : AgentClientMessage;

/// <summary>
/// Offers a user identity (Base64-DER PKCS#8 private key) to the service.
/// </summary>
public sealed record OfferIdentity(string PrivateKeyPkcs8) : AgentClientMessage;

/// <summary>
/// Hands the current pairing code to the service as a hash (Base64), never the code itself,
/// together with its optional expiry.
/// </summary>
public sealed record PublishCode(string CodeHashBase64, DateTimeOffset? ExpiresAt) : AgentClientMessage;

/// <summary>Ends the active session.</summary>
public sealed record EndSharedSession(string SessionId) : AgentClientMessage;

/// <summary>Changes the service's elevated-control opt-in and unattended-access settings.</summary>
public sealed record ChangeAgentSettings(
    bool? AllowElevatedControl = null,
    bool? UnattendedEnabled = null,
    string? UnattendedPassword = null,
    IReadOnlyList<string>? UnattendedTechnicians = null) : AgentClientMessage;

/// <summary>Outcome of a request that carries no payload of its own.</summary>
public sealed record AgentResult(bool Success, string? Error = null) : AgentClientMessage;
