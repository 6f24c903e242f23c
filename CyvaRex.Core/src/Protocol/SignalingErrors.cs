/*
 * Fixed signaling error codes, kept as lowercase hyphenated string constants so every reference
 * uses identical text.
 */
namespace CyvaRex.Core.Protocol;

public static class SignalingErrors
{
    public const string UnsupportedVersion = "unsupported-version";

    public const string AuthFailed = "auth-failed";

    public const string IdConflict = "id-conflict";

    public const string RateLimited = "rate-limited";

    public const string InvalidRequest = "invalid-request";

    public const string Replaced = "replaced";
}
