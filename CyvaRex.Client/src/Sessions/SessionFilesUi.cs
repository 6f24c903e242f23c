/*
 * Each incoming file offer from the session is accepted at once into the received folder, one
 * offer at a time, and the transfers window is then shown on the UI thread if it is not visible.
 * The window is created on first need and reused, and the session's end closes it through the
 * dispatcher captured at construction.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

using CyvaRex.Sharing;
using CyvaRex.Transport.Files;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Ligação entre a sessão e o <see cref="TransfersWindow"/>: oferta recebida
/// abre a janela e aceita no ato para a pasta de recebidos; o fim da sessão fecha-a.
/// </summary>
public sealed class SessionFilesUi
{
    private readonly PeerSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly Func<Window?> _owner;
    /// <summary>
    /// Lets only one offer at a time create the folder, pick a unique path and accept.
    /// </summary>
    private readonly SemaphoreSlim _acceptLock = new(1, 1);
    private TransfersWindow? _window;

    public SessionFilesUi(PeerSession session, Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _owner = owner;
        // Taken from the constructing thread, so construction must happen on the UI thread.
        _dispatcher = Dispatcher.CurrentDispatcher;

        session.Files.OfferReceived += offer => _ = AcceptAsync(offer);
        session.Ended += (_, _) => _dispatcher.InvokeAsync(() => _window?.CloseForSessionEnd());
    }

    /// <summary>Mostra a janela de transferências (idempotente).</summary>
    public void Show()
    {
        if (_window is null)
        {
            // Built once and reused; the owner callback runs only at creation.
            _window = new TransfersWindow(new TransfersViewModel(_session, _session.MaxFileBytes))
            {
                Owner = _owner(),
            };
        }

        _window.Show();
        _window.Activate();
    }

    private async Task AcceptAsync(IncomingOffer offer)
    {
        await _acceptLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var folder = TransfersViewModel.ReceivedFolder;
            Directory.CreateDirectory(folder);
            await offer.AcceptAsync(CyvaRex.Transport.Files.FileNameSanitizer.UniquePath(folder, offer.SuggestedName)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Write failures reject the offer with a reason; other exception types are not caught
            // here.
            await offer.RejectAsync("Não foi possível gravar na pasta de recebidos: " + exception.Message).ConfigureAwait(false);
        }
        finally
        {
            _acceptLock.Release();
        }

        // Reached after both accept and reject, so the window appears either way.
        await _dispatcher.InvokeAsync(() =>
        {
            if (_window is not { IsVisible: true })
            {
                Show();
            }
        });
    }
}
