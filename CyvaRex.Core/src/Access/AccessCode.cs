/*
 * Holds an issued code and its validity window, and formats it for display through
 * AccessCodePolicy.Format.
 */
using System;

namespace CyvaRex.Core.Access;

public sealed record AccessCode(string Value, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt)
{
    public string Display => AccessCodePolicy.Format(Value);

    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;

    /// <summary>
    /// Never negative: clamps to zero from ExpiresAt onward.
    /// </summary>
    public TimeSpan Remaining(DateTimeOffset now) =>
        now >= ExpiresAt ? TimeSpan.Zero : ExpiresAt - now;
}
