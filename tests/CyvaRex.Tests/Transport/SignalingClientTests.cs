using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using CyvaRex.Core.Protocol;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;

namespace CyvaRex.Tests.Transport;

[Collection(StandInServerCollection.Name)]
public class SignalingClientTests(StandInServerFixture fixture)
{
    [Fact]
    public async Task Client_goes_online_and_another_key_for_its_id_is_refused_with_id_conflict()
    {
        using var identity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var other = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        await using var client = await fixture.OnlineAsync(identity);
        Assert.Equal(SignalingState.Online, client.State);

        // A raw WebSocket is used instead of a SignalingClient so the hello can pair one
        // identity's id with another identity's key.
        using var socket = new ClientWebSocket();
        // The server's base URL supplies the authority, reused under the ws scheme.
        await socket.ConnectAsync(new Uri("ws://" + fixture.Server.BaseUrl.Authority + "/"), CancellationToken.None);
        var hello = ProtocolJson.Serialize(new HelloMessage(ProtocolInfo.Version, identity.Id.Value, other.PublicKeySpkiBase64, "teste", "intruso"));
        await socket.SendAsync(Encoding.UTF8.GetBytes(hello), WebSocketMessageType.Text, true, CancellationToken.None);
        // The buffer is sized to the largest signaling message, and the reply is taken from a
        // single receive.
        var buffer = new byte[ProtocolInfo.MaxSignalingMessageBytes];
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(StandInServerFixture.Timeout);

        var error = Assert.IsType<ErrorMessage>(ProtocolJson.TryDeserialize(buffer.AsSpan(0, result.Count)));
        Assert.Equal(SignalingErrors.IdConflict, error.Code);
    }

    [Theory]
    [InlineData("abcd-1234", null)]
    [InlineData("ABCD1235", "invalid-code")]
    public async Task Request_with_the_published_code_authorizes_both_sides_and_a_wrong_code_fails(string typed, string? failure)
    {
        using var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        await using var host = await fixture.OnlineAsync(hostIdentity);
        await using var viewer = await fixture.OnlineAsync(viewerIdentity);
        await StandInServerFixture.PublishCodeAsync(host, "ABCD1234");

        // All four waits subscribe before the request is sent, so no reply can arrive unobserved.
        var pending = StandInServerFixture.NextAsync<SessionPendingMessage>(viewer);
        var failed = StandInServerFixture.NextAsync<SessionFailedMessage>(viewer);
        var hostAuthorized = StandInServerFixture.NextAsync<SessionAuthorizedMessage>(host);
        var viewerAuthorized = StandInServerFixture.NextAsync<SessionAuthorizedMessage>(viewer);
        // Requests permission value 3, which the viewer's authorization must report as granted.
        await viewer.SendAsync(new RequestSessionMessage("r1", hostIdentity.Id.Value, 3, typed));

        if (failure is not null)
        {
            Assert.Equal(failure, (await failed).Reason);
            return;
        }
        var sessionId = (await pending).SessionId;
        var (toHost, toViewer) = (await hostAuthorized, await viewerAuthorized);
        // Each side gets the shared session id, its own role and the other side's public key.
        Assert.Equal((sessionId, SessionRole.Host, viewerIdentity.PublicKeySpkiBase64), (toHost.SessionId, toHost.Role, toHost.PeerPublicKeySpki));
        Assert.Equal((sessionId, SessionRole.Viewer, hostIdentity.PublicKeySpkiBase64), (toViewer.SessionId, toViewer.Role, toViewer.PeerPublicKeySpki));
        // Both sides receive the same relay token, which pairs their relay connections.
        Assert.Equal(toHost.RelayToken, toViewer.RelayToken);
        Assert.Equal(3, toViewer.GrantedPermissions);
    }

    [Theory]
    [InlineData(false, SslPolicyErrors.None, true)]
    [InlineData(false, SslPolicyErrors.RemoteCertificateChainErrors, false)]
    [InlineData(true, SslPolicyErrors.RemoteCertificateChainErrors, true)]
    public void Server_certificate_needs_a_valid_chain_or_the_pinned_key(bool pinned, SslPolicyErrors errors, bool accepted)
    {
        using var identity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var certificate = identity.CreateCertificate(DateTimeOffset.UtcNow);
        // The pin is the lowercase hex SHA-256 of the certificate key's SPKI.
        var pin = Convert.ToHexString(SHA256.HashData(identity.PublicKeySpki)).ToLowerInvariant();

        // With no pin, only a certificate without policy errors is accepted. With a matching pin,
        // chain errors are tolerated.
        Assert.Equal(accepted, ServerCertificatePolicy.Create(pinned ? pin : null)(this, certificate, null, errors));
        // A pin that does not match refuses even a certificate with no policy errors.
        Assert.False(ServerCertificatePolicy.Create(new string('0', 64))(this, certificate, null, SslPolicyErrors.None));
    }
}
