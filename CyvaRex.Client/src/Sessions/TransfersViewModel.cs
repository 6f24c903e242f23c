/*
 * Connects one peer session's file service to the transfer window. Commands open file or folder
 * dialogs and pass the chosen paths to session.Files. Progress snapshots from that service are
 * queued onto the dispatcher captured at construction and merged into Items by transfer id. A
 * snapshot with an unseen id creates a new row at the top of the list.
 */
using CyvaRex.Sharing;
using CyvaRex.Transport.Files;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Backs the file-transfer window for one session.
/// </summary>
public sealed partial class TransfersViewModel : ObservableObject
{
    private readonly PeerSession session;
    private readonly Dispatcher dispatcher;

    public TransfersViewModel(PeerSession session, long maxBytes)
    {
        this.session = session;
        // This captures the dispatcher of the constructing thread, so the view model must be built
        // on the UI thread for the collection updates to land there.
        dispatcher = Dispatcher.CurrentDispatcher;
        MaxText = TransferItem.FormatBytes(maxBytes);

        // Progress can be raised off the UI thread, and InvokeAsync queues OnProgress so Items and
        // the item properties change only on the dispatcher thread.
        session.Files.ProgressChanged += p => dispatcher.InvokeAsync(() => OnProgress(p));
    }

    public ObservableCollection<TransferItem> Items { get; } = new();

    public string Title => "Arquivos — sessão com " + session.PeerDisplay;

    public string PeerDisplay => session.PeerDisplay;

    /// <summary>The size limit, formatted for display.</summary>
    public string MaxText { get; }

    /// <summary>The folder where received files are stored.</summary>
    public static string ReceivedFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ÁgilDesk");

    [RelayCommand]
    private static void OpenReceivedFolder()
    {
        // The folder is created if it is missing, so Explorer always opens an existing path.
        Directory.CreateDirectory(ReceivedFolder);
        // The path is quoted so a profile path containing spaces reaches Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", '"' + ReceivedFolder + '"') { UseShellExecute = true });
    }

    /// <summary>True when the session grants file transfer.</summary>
    public bool IsAllowed => session.Permissions.IsGranted(Core.Permissions.SessionPermissions.FileTransfer);

    /// <summary>True while the list is empty, so the hint can show.</summary>
    public bool IsEmpty => Items.Count == 0;

    [RelayCommand]
    private async Task SendFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Enviar arquivos para " + PeerDisplay,
            Multiselect = true,
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, and both false and null mean the user dismissed the
        // dialog.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        foreach (var path in dialog.FileNames)
        {
            // Each file's send is awaited before the next starts. ConfigureAwait(true) resumes on
            // the UI thread between files.
            await session.Files.SendFileAsync(path).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task SendFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Enviar pasta para " + PeerDisplay + " (será compactada em .zip)" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await session.Files.SendFolderAsync(dialog.FolderName).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task CancelAsync(TransferItem? item) => item is null
        ? Task.CompletedTask
        : session.Files.CancelAsync(item.Id, "Cancelada pelo usuário.");

    private void OnProgress(TransferProgress p)
    {
        // Rows are matched by transfer id with a linear scan over the list.
        var item = Items.FirstOrDefault(i => i.Id == p.Id);
        if (item is null)
        {
            item = new TransferItem(p.Id, p.Name, p.Outgoing, p.Size);
            // Inserting at index 0 keeps the newest transfer first.
            Items.Insert(0, item);
            // IsEmpty is computed from Items, so its change must be raised by hand when the first
            // row appears.
            OnPropertyChanged(nameof(IsEmpty));
        }
        // New and existing rows both take the snapshot, so a new row shows its first state
        // immediately.
        item.Update(p);
    }
}
