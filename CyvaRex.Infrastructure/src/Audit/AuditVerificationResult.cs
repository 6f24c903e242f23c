/*
 * Immutable outcome of an audit check, with its entry count and first invalid line.
 */
namespace CyvaRex.Infrastructure.Audit;

public sealed record AuditVerificationResult(
    bool IsValid,
    int EntryCount,
    string? File,
    int? FirstInvalidLine,
    string Message);
