namespace CyvaRex.Transport.Files;

/// <summary>Estado de uma transferência, para a UI (progresso e fim com motivo).</summary>
public enum TransferState
{
    /// <summary>
    /// Only senders pass through Hashing; receivers start at WaitingAcceptance.
    /// </summary>
    Hashing,
    WaitingAcceptance,
    Transferring,
    Verifying,
    /// <summary>
    /// Completed, Failed, Cancelled and Rejected are final states.
    /// </summary>
    Completed,
    Failed,
    Cancelled,
    Rejected,
}
