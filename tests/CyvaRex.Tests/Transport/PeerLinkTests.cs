using System.Security.Authentication;
using CyvaRex.Core.Protocol;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;

namespace CyvaRex.Tests.Transport;

[Collection(StandInServerCollection.Name)]
public class PeerLinkTests(StandInServerFixture fixture)
{
    /// <summary>Retransmissão e TLS de ponta a ponta para os dois lados de uma autorização, em paralelo.</summary>
    internal static async Task<(SecureChannel Host, SecureChannel Viewer)> ConnectAsync(StandInServerFixture fixture,
        DeviceIdentity hostIdentity, DeviceIdentity viewerIdentity, DeviceIdentity? viewerPresents = null)
    {
        // Each authorization carries that side's relay URL, relay token, role and the peer's
        // public key.
        var (toHost, toViewer) = await fixture.AuthorizeAsync(hostIdentity, viewerIdentity);
        // Both sides start before either is awaited, because each TLS handshake needs the other
        // side connected. Awaiting one side first would only end in a timeout.
        var host = OpenChannelAsync(toHost, hostIdentity);
        // viewerPresents lets the viewer connect with an identity other than the one the host was
        // told about.
        var viewer = OpenChannelAsync(toViewer, viewerPresents ?? viewerIdentity);
        return (await host, await viewer);
    }

    /// <summary>Um lado de uma autorização: retransmissão e TLS de ponta a ponta.</summary>
    internal static async Task<SecureChannel> OpenChannelAsync(SessionAuthorizedMessage authorization, DeviceIdentity identity)
    {
        // The relay connection is made first. TLS then runs over the relay stream.
        var relay = await RelayStream.ConnectAsync(new Uri(authorization.RelayUrl), authorization.RelayToken, null,
            StandInServerFixture.Timeout, CancellationToken.None);
        using var timeout = new CancellationTokenSource(StandInServerFixture.Timeout);
        try
        {
            // The peer's SPKI from the authorization is passed in so the channel can check that
            // the other side presents that key.
            return await SecureChannel.EstablishAsync(relay, authorization.Role, identity,
                Convert.FromBase64String(authorization.PeerPublicKeySpki), timeout.Token);
        }
        catch
        {
            // On failure no channel owns the relay, so it is disposed here before rethrowing.
            await relay.DisposeAsync();
            throw;
        }
    }

    [Fact]
    public async Task Peer_links_over_the_relay_and_tls_carry_frames_both_ways()
    {
        using var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var (hostChannel, viewerChannel) = await ConnectAsync(fixture, hostIdentity, viewerIdentity);
        // The channels are disposed after the links declared inside this block, since await using
        // releases in reverse order.
        await using (hostChannel)
        await using (viewerChannel)
        {
            await using var host = new PeerLink(hostChannel.Stream, null);
            await using var viewer = new PeerLink(viewerChannel.Stream, null);
            var atHost = new TaskCompletionSource<PeerFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            var atViewer = new TaskCompletionSource<PeerFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            host.FrameReceived += frame => atHost.TrySetResult(frame);
            viewer.FrameReceived += frame => atViewer.TrySetResult(frame);
            host.Start();
            viewer.Start();

            // The viewer sends Hello and the host sends a video frame, so each direction carries
            // one frame.
            await viewer.SendAsync(PeerMessageType.Hello, PeerMessages.EncodeHello(new PeerHello(1, "1.2.3")));
            var video = new VideoFrameMessage(7, 123_456, 1920, 1080, true, [0, 0, 0, 1, 0x65]);
            await host.SendAsync(PeerMessageType.VideoFrame, PeerMessages.EncodeVideo(video));

            var hello = await atHost.Task.WaitAsync(StandInServerFixture.Timeout);
            Assert.Equal(new PeerHello(1, "1.2.3"), PeerMessages.DecodeHello(hello.Payload));
            var frame = await atViewer.Task.WaitAsync(StandInServerFixture.Timeout);
            Assert.Equal(PeerMessageType.VideoFrame, frame.Type);
            var decoded = PeerMessages.DecodeVideo(frame.Payload);
            // Data is swapped in before the record comparison because arrays compare by reference.
            // The bytes are checked on the next line.
            Assert.Equal(video with { Data = decoded.Data }, decoded);
            Assert.Equal(video.Data, decoded.Data);
        }
    }

    [Fact]
    public async Task A_peer_presenting_another_key_is_refused()
    {
        using var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var impostor = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);

        // The host expects viewerIdentity's key but receives the impostor's. ThrowsAnyAsync also
        // accepts subclasses of AuthenticationException.
        await Assert.ThrowsAnyAsync<AuthenticationException>(() => ConnectAsync(fixture, hostIdentity, viewerIdentity, impostor));
    }

    [Fact]
    public void Decoders_refuse_short_input()
    {
        var video = PeerMessages.EncodeVideo(new VideoFrameMessage(1, 2, 3, 4, false, []));
        var offer = PeerMessages.EncodeFileOffer(new FileOfferMessage(Guid.NewGuid(), "a.txt", 1, "AB"));
        // [..^1] drops the last byte, so a valid message that is one byte short must be refused.
        Assert.Throws<InvalidDataException>(() => PeerMessages.DecodeVideo(video[..^1]));
        Assert.Throws<InvalidDataException>(() => PeerMessages.DecodeFileOffer(offer[..^1]));
        Assert.Throws<InvalidDataException>(() => PeerMessages.DecodeFileChunk(new byte[20]));
        // Two bytes are fewer than the four an Int32 needs.
        Assert.Throws<InvalidDataException>(() => PeerMessages.DecodeInt32([1, 2]));
    }
}
