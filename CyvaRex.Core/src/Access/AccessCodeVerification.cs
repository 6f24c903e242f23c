/*
 * Possible outcomes of checking an access code; Success is zero, the default.
 */
namespace CyvaRex.Core.Access;

public enum AccessCodeVerification
{
    Success,
    Invalid,
    Expired,
    AttemptsExceeded,
    AlreadyUsed,
    Revoked,
}
