/*
 * Keeps the display state of one file transfer. The constructor fixes its id, name, direction and
 * size. Update then applies each progress snapshot, setting the observable fraction, the cancel,
 * success and failure flags, and a Portuguese status line. FormatBytes turns byte counts into
 * binary-unit text with Brazilian number formatting, and the transfer view model also uses it for
 * the size limit.
 */
using CyvaRex.Transport.Files;
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// A transfer as shown in the window's list.
/// </summary>
public sealed partial class TransferItem : ObservableObject
{
    /// <summary>
    /// Brazilian formatting uses a comma as the decimal separator, so 1.5 prints as "1,5".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly bool outgoing;
    private readonly long size;

    /// <summary>
    /// The toolkit's source generator turns each field here into a public property (Fraction,
    /// Status and so on) that raises change notifications for the bindings.
    /// </summary>
    [ObservableProperty] private double _fraction;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _canCancel = true;
    [ObservableProperty] private bool _succeeded;
    [ObservableProperty] private bool _failed;

    public TransferItem(Guid id, string name, bool outgoing, long size)
    {
        Id = id;
        Name = name;
        this.outgoing = outgoing;
        this.size = size;
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>Which way the transfer goes, from this machine's side.</summary>
    public string Direction => outgoing ? "Enviando" : "Recebendo";

    /// <summary>The size, formatted for Portuguese readers.</summary>
    public string SizeText => FormatBytes(size);

    /// <summary>Applies a progress snapshot.</summary>
    public void Update(TransferProgress p)
    {
        Fraction = p.Fraction;
        // Cancelling is offered only until a snapshot reports a final state.
        CanCancel = !p.IsFinal;
        Succeeded = p.State == TransferState.Completed;
        // Cancelled and rejected transfers count as failures too, so Succeeded and Failed are both
        // false only while the transfer is still running.
        Failed = p.State is TransferState.Failed or TransferState.Cancelled or TransferState.Rejected;

        // The default arm covers Failed and any state not listed above.
        Status = p.State switch
        {
            TransferState.Hashing => "Preparando (verificação de integridade)…",
            TransferState.WaitingAcceptance => p.Message ?? "Aguardando…",
            TransferState.Transferring =>
                $"{FormatBytes(p.Transferred)} de {FormatBytes(p.Size)} · {FormatBytes((long)p.BytesPerSecond)}/s",
            TransferState.Verifying => "Conferindo a integridade (SHA-256)…",
            TransferState.Completed => p.Outgoing ? "Entregue e conferido" : "Recebido e conferido: " + p.Message,
            TransferState.Rejected => "Recusado: " + p.Message,
            TransferState.Cancelled => p.Message ?? "Cancelado",
            _ => "Falhou: " + p.Message,
        };
    }

    /// <summary>Size as the people expect to read it.</summary>
    internal static string FormatBytes(long bytes)
    {
        const long kib = 1024, mib = kib * 1024, gib = mib * 1024;
        // Thresholds are powers of 1024 with one fewer decimal per step down. For example,
        // 1,572,864 bytes is at least one MiB, divides to 1.5 and prints "1,5 MB".
        return bytes >= gib ? (bytes / (double)gib).ToString("0.00", PtBr) + " GB"
            : bytes >= mib ? (bytes / (double)mib).ToString("0.0", PtBr) + " MB"
            : bytes >= kib ? (bytes / (double)kib).ToString("0", PtBr) + " KB"
            : bytes.ToString(PtBr) + " bytes";
    }
}
