namespace CyvaRex.Transport.Files;

/// <summary>Retrato de uma transferência para a UI e a auditoria.</summary>
public sealed record class TransferProgress(
    Guid Id,
    string Name,
    bool Outgoing,
    long Size,
    long Transferred,
    double BytesPerSecond,
    TransferState State,
    string? Message,
    string? Sha256)
{
    /// <summary>Fração concluída, de 0 a 1; um arquivo vazio conta como completo ao terminar.</summary>
    public double Fraction => Size > 0
        ? Math.Clamp((double)Transferred / Size, 0, 1)
        : State == TransferState.Completed ? 1 : 0;

    public bool IsFinal => State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled or TransferState.Rejected;
}
