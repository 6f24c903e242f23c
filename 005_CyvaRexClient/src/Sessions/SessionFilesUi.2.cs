using System.Windows;
using System.Windows.Threading;
using CyvaRex.Core.Sessions;
using CyvaRex.Transport.Files;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// The UI side of peer-to-peer file transfer: incoming offers are accepted one at a time into the
/// received folder, and the transfers window is shown so an accepted offer is never an invisible download.
/// </summary>
public sealed class SessionFilesUi
{
    private readonly PeerSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly Func<Window?> _owner;
    /// <summary>
    /// One permit: offers are accepted one after another, so two offers with the same suggested
    /// name get distinct unique paths.
    /// </summary>
    private readonly SemaphoreSlim _acceptLock = new(1, 1);
    private TransfersWindow? _window;

    public SessionFilesUi(PeerSession session, Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _owner = owner;
        // The dispatcher is captured here, so the constructor must run on the UI thread that owns
        // the window.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The accept task is discarded; AcceptAsync turns write errors into a rejection itself.
        session.Files.OfferReceived += offer => _ = AcceptAsync(offer);
        session.Ended += (_, _) => _dispatcher.InvokeAsync(() => _window?.CloseForSessionEnd());
    }

    /// <summary>Brings the transfers window up, creating it against the session on first use.</summary>
    public void Show()
    {
        _window ??= new TransfersWindow(new TransfersViewModel(_session, _session.MaxFileBytes))
        {
            Owner = _owner(),
        };
        _window.Show();
        _window.Activate();
    }

    private async Task AcceptAsync(IncomingOffer offer)
    {
        await _acceptLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var folder = TransfersViewModel.ReceivedFolder;
            // The folder is created on each offer, so one deleted while the session runs is
            // recreated.
            Directory.CreateDirectory(folder);
            await offer.AcceptAsync(FileNameSanitizer.UniquePath(folder, offer.SuggestedName))
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors reject the offer; any other exception leaves
            // AcceptAsync.
            await offer.RejectAsync("Não foi possível gravar na pasta de recebidos: " + ex.Message)
                .ConfigureAwait(false);
        }
        finally
        {
            _acceptLock.Release();
        }

        // After each offer, whether accepted or rejected, the transfers window is shown on the UI
        // thread if it is not already visible.
        await _dispatcher.InvokeAsync(() =>
        {
            if (_window is null || !_window.IsVisible)
            {
                Show();
            }
        });
    }
}
