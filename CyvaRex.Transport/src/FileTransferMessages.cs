/*
 * Immutable records carrying a file offer and the status later reported for it.
 */
namespace CyvaRex.Transport;

public sealed record class FileOfferMessage(
    Guid TransferId,
    string Name,
    long Size,
    string Sha256);

public sealed record class FileStatusMessage(
    Guid TransferId,
    bool Success,
    string? Reason);
