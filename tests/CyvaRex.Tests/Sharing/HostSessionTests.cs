using System.Threading.Channels;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Security.Identity;
using CyvaRex.Sharing;
using CyvaRex.Tests.Transport;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaRex.Tests.Sharing;

/// <summary>
/// Uma HostSession autorizada pelo servidor substituto, com um PeerLink do outro lado; só a tela é
/// um dublê (o DXGI não roda aqui).
/// </summary>
[Collection(StandInServerCollection.Name)]
public class HostSessionTests(StandInServerFixture fixture)
{
    private static readonly TimeSpan Timeout = StandInServerFixture.Timeout;

    [Fact]
    public async Task Host_sends_monitors_and_frames_and_pauses_at_three_unacknowledged()
    {
        await using var s = await StartAsync(SessionPermissionRules.StandardSupport);

        // The monitor list arrives first: two monitors, the first one primary.
        var monitors = PeerMessages.DecodeMonitors((await s.NextAsync(PeerMessageType.MonitorList)).Payload);
        Assert.Equal([true, false], monitors.Select(m => m.IsPrimary));
        // Started completes with the check the fake media uses to ask whether another frame may be
        // encoded.
        var canEncode = await s.Media.Started.Task.WaitAsync(Timeout);
        // Three frames with sequences 1 to 3 are emitted while the check still allows them.
        for (var i = 1; i <= 3; i++)
        {
            Assert.True(canEncode());
            s.Media.Emit(i);
        }

        // With three frames unacknowledged, the host refuses a fourth.
        Assert.False(canEncode());
        for (var i = 1; i <= 3; i++)
            Assert.Equal(i, PeerMessages.DecodeVideo((await s.NextAsync(PeerMessageType.VideoFrame)).Payload).Sequence);
        // Acknowledging sequence 3 covers all three; after the ping round trip the host has
        // processed the ack and encoding resumes.
        await s.Viewer.SendAsync(PeerMessageType.FrameAck, PeerMessages.EncodeInt64(3));
        await s.RoundTripAsync();
        Assert.True(canEncode());
    }

    [Theory]
    [InlineData(SessionPermissions.ViewScreen, 0)]
    [InlineData(SessionPermissionRules.StandardSupport, 2)]
    public async Task Input_reaches_the_media_only_with_control(SessionPermissions granted, int applied)
    {
        await using var s = await StartAsync(granted);
        // Waiting for the media start means input is sent only once the host's media is running.
        await s.Media.Started.Task.WaitAsync(Timeout);

        await s.Viewer.SendAsync(PeerMessageType.MouseInput,
            PeerMessages.EncodeMouse(new MouseInputMessage(MouseAction.Move, 5, 5, MouseButton.None, 0)));
        await s.Viewer.SendAsync(PeerMessageType.KeyInput, PeerMessages.EncodeKey(new KeyInputMessage(0x1E, false, true)));
        await s.RoundTripAsync();

        // Mouse and key each count once, so control gives 2; with ViewScreen alone both are
        // dropped.
        Assert.Equal(applied, s.Media.Applied);
    }

    [Theory]
    [InlineData("errada", UnattendedAuthResult.WrongPassword)]
    [InlineData("certa", UnattendedAuthResult.Accepted)]
    public async Task Unattended_session_goes_on_only_after_the_right_password(string password, UnattendedAuthResult expected)
    {
        await using var s = await StartAsync(SessionPermissionRules.StandardSupport, unattended: true);
        var ended = new TaskCompletionSource<SessionEndReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the password is sent so an end caused by it is caught.
        s.Host.Ended += (_, reason) => ended.TrySetResult(reason);

        await s.Viewer.SendAsync(PeerMessageType.UnattendedAuth, PeerMessages.EncodeText(password));

        // The host answers with a result code first, whatever the outcome.
        var result = (UnattendedAuthResult)PeerMessages.DecodeInt32((await s.NextAsync(PeerMessageType.UnattendedAuthResult)).Payload);
        Assert.Equal(expected, result);
        if (result == UnattendedAuthResult.Accepted)
        {
            // Acceptance continues the normal start, so the monitor list follows.
            await s.NextAsync(PeerMessageType.MonitorList);
        }
        else
        {
            // A wrong password ends the session: the viewer gets End and the host reports
            // AuthenticationFailed.
            await s.NextAsync(PeerMessageType.End);
            Assert.Equal(SessionEndReason.AuthenticationFailed, await ended.Task.WaitAsync(Timeout));
        }
    }

    [Fact]
    public async Task Before_the_unattended_password_a_file_offer_is_refused_and_nothing_reaches_the_media()
    {
        await using var s = await StartAsync(SessionPermissionRules.StandardSupport | SessionPermissions.FileTransfer, unattended: true);
        var offers = 0;
        // Counts offers that reach the host's file handler; the count must stay zero.
        s.Host.Files.OfferReceived += _ => Interlocked.Increment(ref offers);
        using var connecting = new CancellationTokenSource(Timeout);
        // Polls until the host reports Connected, so the frames below arrive while it waits for
        // the password rather than before the link is up.
        while (s.Host.State.State != SessionState.Connected)
            await Task.Delay(10, connecting.Token);
        var id = Guid.NewGuid();

        // A three-byte offer, a mouse move and a release-all, all sent before any password.
        await s.Viewer.SendAsync(PeerMessageType.FileOffer, PeerMessages.EncodeFileOffer(new FileOfferMessage(id, "a.txt", 3, new string('0', 64))));
        await s.Viewer.SendAsync(PeerMessageType.MouseInput,
            PeerMessages.EncodeMouse(new MouseInputMessage(MouseAction.Move, 5, 5, MouseButton.None, 0)));
        await s.Viewer.SendAsync(PeerMessageType.ReleaseAllInput, ReadOnlyMemory<byte>.Empty);

        // The offer gets an explicit FileReject carrying its transfer id.
        Assert.Equal(id, PeerMessages.DecodeFileStatus((await s.NextAsync(PeerMessageType.FileReject)).Payload).TransferId);
        // The round trip ensures the move and the release were handled before the counters are
        // read.
        await s.RoundTripAsync();
        Assert.Equal(0, offers);
        Assert.Equal(0, s.Media.Applied);
        // Even release-all is kept from the media before the password is accepted.
        Assert.False(s.Media.Released.Task.IsCompleted);
    }

    [Fact]
    public async Task A_session_ended_while_connecting_closes_the_connection_made_after()
    {
        // The host is ended right after starting, before the viewer opens its channel.
        await using var s = await StartAsync(SessionPermissionRules.StandardSupport, endWhileConnecting: true);

        using var waiting = new CancellationTokenSource(Timeout);
        // Passes once the viewer's link is closed by the host after it ended; otherwise the token
        // cancels the delay after Timeout.
        while (!s.Viewer.IsClosed)
            await Task.Delay(10, waiting.Token);
    }

    private async Task<Harness> StartAsync(SessionPermissions granted, bool unattended = false, bool endWhileConnecting = false)
    {
        var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var (toHost, toViewer) = await fixture.AuthorizeAsync(hostIdentity, viewerIdentity);
        var media = new FakeHostMedia();
        // A fresh temp directory per run for the audit log; the recorder reports the host's id.
        var audit = new AuditRecorder(new HashChainedAuditLog(Path.Combine(Path.GetTempPath(), "cyvarex-" + Guid.NewGuid()), TimeProvider.System),
            () => hostIdentity.Id.Value, TimeProvider.System, NullLogger<AuditRecorder>.Instance);
        // Permissions and the unattended flag are overridden on the host's authorization only; the
        // media factory always returns the one fake, and the password check accepts only "certa".
        var host = new HostSession(new NoSignaling(), toHost with { GrantedPermissions = (int)granted, Unattended = unattended },
            new SessionStateMachine(), hostIdentity, audit, NullLogger<HostSession>.Instance, 1 << 20, _ => media,
            (_, password) => Task.FromResult(password == "certa" ? UnattendedAuthResult.Accepted : UnattendedAuthResult.WrongPassword));
        _ = host.StartAsync();
        // Awaited before the viewer connects, so the end lands while the host is still connecting.
        if (endWhileConnecting) await host.EndAsync(SessionEndReason.LocalUserEnded);
        // The viewer opens its channel with its own authorization and identity.
        var channel = await PeerLinkTests.OpenChannelAsync(toViewer, viewerIdentity);
        var viewer = new PeerLink(channel.Stream, null);
        var received = Channel.CreateUnbounded<PeerFrame>();
        // Subscribed before Start so no early frame is lost; TryWrite always succeeds on an
        // unbounded channel.
        viewer.FrameReceived += frame => received.Writer.TryWrite(frame);
        viewer.Start();
        return new Harness(host, media, viewer, channel, received.Reader);
    }

    private sealed record Harness(HostSession Host, FakeHostMedia Media, PeerLink Viewer, SecureChannel Channel,
        ChannelReader<PeerFrame> Received) : IAsyncDisposable
    {
        /// <summary>O próximo frame do tipo pedido; os de outros tipos são pulados.</summary>
        public async Task<PeerFrame> NextAsync(PeerMessageType type)
        {
            // The whole wait, across skipped frames, is bounded by one timeout, after which
            // ReadAsync throws.
            using var timeout = new CancellationTokenSource(Timeout);
            while (true)
            {
                var frame = await Received.ReadAsync(timeout.Token);
                // Frames of other types are dropped, so a later NextAsync for that type won't see
                // them.
                if (frame.Type == type) return frame;
            }
        }

        /// <summary>Ping e Pong: tudo o que o viewer enviou antes já foi tratado pelo host.</summary>
        public async Task RoundTripAsync()
        {
            await Viewer.SendAsync(PeerMessageType.Ping, PeerMessages.EncodeInt64(1));
            // Skipping ahead to the Pong also discards any frames queued before it.
            await NextAsync(PeerMessageType.Pong);
        }

        public async ValueTask DisposeAsync()
        {
            // Host first, then the viewer link, then the channel beneath it.
            await Host.DisposeAsync();
            await Viewer.DisposeAsync();
            await Channel.DisposeAsync();
        }
    }
}
