using CyvaRex.Client.Sessions;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Security.Identity;
using CyvaRex.Sharing;
using CyvaRex.Tests.Sharing;
using CyvaRex.Tests.Transport;
using CyvaRex.Transport;
using CyvaRex.Transport.Files;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaRex.Tests.ClientSessions;

/// <summary>
/// Uma ViewerSession do cliente e uma HostSession autorizadas pelo servidor substituto, pela
/// retransmissão e o TLS de ponta a ponta. Só a tela do host é um dublê; nenhum quadro de vídeo
/// chega ao decodificador (Media Foundation não roda aqui).
/// </summary>
[Collection(StandInServerCollection.Name)]
public sealed class ViewerSessionTests(StandInServerFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// Taken from the fixture so every wait here uses the same limit.
    /// </summary>
    private static readonly TimeSpan Timeout = StandInServerFixture.Timeout;
    /// <summary>
    /// Standard support plus file transfer, which is enough for every test that isn't about a
    /// missing permission.
    /// </summary>
    private const SessionPermissions AllWithFiles = SessionPermissionRules.StandardSupport | SessionPermissions.FileTransfer;
    private readonly string _folder = Directory.CreateTempSubdirectory("cyvarex-sessions-").FullName;
    /// <summary>
    /// Sessions to dispose at teardown, filled by ConnectAsync.
    /// </summary>
    private readonly List<IAsyncDisposable> _owned = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // ConnectAsync adds the viewer before the host, so reversing the list disposes the host
        // first.
        foreach (var owned in Enumerable.Reverse(_owned)) await owned.DisposeAsync();
        // The file-transfer audit record is written without being awaited and can land during the delete.
        try { Directory.Delete(_folder, recursive: true); }
        catch (IOException) { await Task.Delay(200); Directory.Delete(_folder, recursive: true); }
    }

    [Fact]
    public async Task Viewer_gets_the_monitors_and_its_quality_and_monitor_choices_reach_the_host()
    {
        var (viewer, _, media, monitors) = await ConnectAsync(AllWithFiles);

        // The host reports two monitors, which reach the viewer through MonitorsReceived.
        Assert.Equal(2, (await monitors).Count);
        await viewer.SetQualityAsync(1000);
        await viewer.SelectMonitorAsync(1);

        // The fake media completes Bitrate and Restarted when the host passes on the viewer's
        // quality and monitor choices, so the values 1000 and 1 must arrive unchanged.
        Assert.Equal(1000, await media.Bitrate.Task.WaitAsync(Timeout));
        Assert.Equal(1, await media.Restarted.Task.WaitAsync(Timeout));
    }

    [Theory]
    [InlineData(SessionPermissions.ViewScreen, 0)]
    [InlineData(SessionPermissionRules.StandardSupport, 1)]
    public async Task Mouse_input_reaches_the_host_only_with_control(SessionPermissions granted, int applied)
    {
        var (viewer, _, media, _) = await ConnectAsync(granted);

        viewer.SendMouse(new MouseInputMessage(MouseAction.Move, 5, 5));
        // A soltura segue a mesma fila da entrada: quando chega ao host, o mouse já passou.
        viewer.ReleaseAllInput();
        await media.Released.Task.WaitAsync(Timeout);

        // With ViewScreen alone the move never reaches the media, so Applied stays 0;
        // StandardSupport lets the single move through.
        Assert.Equal(applied, media.Applied);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Ending_on_one_side_ends_the_other(bool viewerEnds)
    {
        var (viewer, host, _, _) = await ConnectAsync(AllWithFiles);
        // The casts give both arms of the conditional the common PeerSession type, so either side
        // can be the one that ends.
        var (ending, other) = viewerEnds ? ((PeerSession)viewer, (PeerSession)host) : (host, viewer);
        var ended = new TaskCompletionSource<SessionEndReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before ending so the other side's Ended event can't be missed.
        other.Ended += (_, reason) => ended.TrySetResult(reason);

        await ending.EndAsync(SessionEndReason.LocalUserEnded);

        // A local end on one side surfaces as RemoteUserEnded on the other, which then reaches
        // Closed.
        Assert.Equal(SessionEndReason.RemoteUserEnded, await ended.Task.WaitAsync(Timeout));
        Assert.Equal(SessionState.Closed, other.State.State);
    }

    [Fact]
    public async Task A_file_sent_from_the_viewer_arrives_at_the_host()
    {
        var (viewer, host, _, _) = await ConnectAsync(AllWithFiles);
        var source = Path.Combine(_folder, "relatorio.bin");
        // 300,000 random bytes, so the byte comparison catches any dropped, repeated or reordered
        // chunk.
        var content = new byte[300_000];
        Random.Shared.NextBytes(content);
        await File.WriteAllBytesAsync(source, content);
        var destination = Path.Combine(_folder, "recebido.bin");
        // Accepting from the offer handler is what lets the transfer go ahead; the accept task is
        // discarded because completion is observed through the sender's result.
        host.Files.OfferReceived += offer => _ = offer.AcceptAsync(destination);

        var result = await viewer.Files.SendFileAsync(source).WaitAsync(Timeout);

        Assert.Equal(TransferState.Completed, result.State);
        Assert.Equal(content, await File.ReadAllBytesAsync(destination));
    }

    /// <summary>As duas sessões iniciadas e o viewer conectado; o host já mandou a lista de monitores.</summary>
    private async Task<(ViewerSession Viewer, HostSession Host, FakeHostMedia Media, Task<IReadOnlyList<RemoteMonitorInfo>> Monitors)>
        ConnectAsync(SessionPermissions granted)
    {
        var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var (toHost, toViewer) = await fixture.AuthorizeAsync(hostIdentity, viewerIdentity);
        var media = new FakeHostMedia();
        // GrantedPermissions is overridden on both authorizations so viewer and host agree on what
        // the session allows; the media factory ignores its argument and returns the one fake.
        var host = new HostSession(new NoSignaling(), toHost with { GrantedPermissions = (int)granted }, new SessionStateMachine(),
            hostIdentity, Audit(hostIdentity), NullLogger<HostSession>.Instance, 1 << 20, _ => media);
        var viewer = new ViewerSession(new NoSignaling(), toViewer with { GrantedPermissions = (int)granted }, new SessionStateMachine(),
            viewerIdentity, Audit(viewerIdentity), NullLogger<ViewerSession>.Instance, 1 << 20);
        // Registered right after construction, so sessions are still disposed if a later wait
        // times out.
        _owned.AddRange([viewer, host]);

        // Handlers are attached before either session starts, so an early MonitorsReceived or
        // Connected event can't be missed.
        var monitors = new TaskCompletionSource<IReadOnlyList<RemoteMonitorInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.MonitorsReceived += (_, list) => monitors.TrySetResult(list);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.StateChanged += (_, change) => { if (change.To == SessionState.Connected) connected.TrySetResult(); };
        // Both starts are fire-and-forget; progress is observed only through the viewer's events
        // and the media's Started signal.
        _ = host.StartAsync();
        _ = viewer.StartAsync();
        await connected.Task.WaitAsync(Timeout);
        await media.Started.Task.WaitAsync(Timeout);
        // The monitor task is returned unawaited but with a timeout, so tests that don't need the
        // list don't block on it.
        return (viewer, host, media, monitors.Task.WaitAsync(Timeout));
    }

    /// <summary>
    /// Each identity gets its own hash-chained audit log under the temp folder, named by its device
    /// id, so host and viewer never write to the same file.
    /// </summary>
    private AuditRecorder Audit(DeviceIdentity identity) =>
        new(new HashChainedAuditLog(Path.Combine(_folder, "audit-" + identity.Id.Value), TimeProvider.System),
            () => identity.Id.Value, TimeProvider.System, NullLogger<AuditRecorder>.Instance);
}
