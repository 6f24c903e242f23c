using System.Security.Cryptography;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using CyvaRex.Transport.Files;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaRex.Tests.Transport;

[Collection(StandInServerCollection.Name)]
public sealed class FileTransferTests(StandInServerFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty temporary
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cyvarex-files-").FullName;
    private readonly List<IAsyncDisposable> _owned = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Reverse order disposes managers and links before the channels they run on.
        foreach (var owned in Enumerable.Reverse(_owned)) await owned.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Dois gerenciadores ligados por um par de links sobre a retransmissão e o TLS.</summary>
    private async Task<(FileTransferManager Sender, FileTransferManager Receiver)> PairAsync()
    {
        // The identities are disposed when PairAsync returns. By then the TLS channels are already
        // established.
        using var hostIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var viewerIdentity = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        var (hostChannel, viewerChannel) = await PeerLinkTests.ConnectAsync(fixture, hostIdentity, viewerIdentity);
        _owned.AddRange([hostChannel, viewerChannel]);
        FileTransferManager Manager(SecureChannel channel)
        {
            var link = new PeerLink(channel.Stream, null);
            // The manager sends through its link. The second delegate is the permission check,
            // which the chunk-write test shows runs right before each chunk is written.
            var manager = new FileTransferManager((type, payload) => link.SendAsync(type, payload), () => true,
                () => long.MaxValue, NullLogger.Instance);
            link.FrameReceived += frame => manager.Handle(frame);
            link.Start();
            _owned.AddRange([link, manager]);
            return manager;
        }
        // The viewer-side manager is returned as sender and the host-side manager as receiver.
        return (Manager(viewerChannel), Manager(hostChannel));
    }

    [Fact]
    public async Task A_file_arrives_whole_and_with_its_hash_checked()
    {
        var (sender, receiver) = await PairAsync();
        var source = Path.Combine(_folder, "origem.bin");
        // 5 × 1024 × 1024 + 123 = 5,243,003 random bytes.
        var content = RandomNumberGenerator.GetBytes(5 * 1024 * 1024 + 123);
        await File.WriteAllBytesAsync(source, content);
        var inbox = Directory.CreateDirectory(Path.Combine(_folder, "recebidos")).FullName;
        var received = new TaskCompletionSource<TransferProgress>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.ProgressChanged += p => { if (p.IsFinal) received.TrySetResult(p); };
        // The inbox starts empty, so UniquePath keeps the offered name and the file lands at
        // inbox/origem.bin, which is read back at the end.
        receiver.OfferReceived += offer => _ = offer.AcceptAsync(FileNameSanitizer.UniquePath(inbox, offer.SuggestedName));

        // SendFileAsync completes with the sender's final progress. WaitAsync bounds both waits by
        // the shared 10-second timeout.
        var sent = await sender.SendFileAsync(source).WaitAsync(StandInServerFixture.Timeout);
        var arrival = await received.Task.WaitAsync(StandInServerFixture.Timeout);

        Assert.Equal(TransferState.Completed, sent.State);
        Assert.Equal(TransferState.Completed, arrival.State);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(content)), arrival.Sha256);
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(inbox, "origem.bin")));
    }

    [Theory]
    [InlineData(TransferState.Rejected)]
    [InlineData(TransferState.Cancelled)]
    public async Task An_offer_refused_or_cancelled_ends_on_both_sides(TransferState outcome)
    {
        var (sender, receiver) = await PairAsync();
        var source = Path.Combine(_folder, "pequeno.txt");
        await File.WriteAllTextAsync(source, "conteúdo");
        var receiverFinal = new TaskCompletionSource<TransferProgress>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.ProgressChanged += p => { if (p.IsFinal) receiverFinal.TrySetResult(p); };
        // In the cancel case it is the sender that cancels, using the offer's Id, so the
        // cancellation has to reach the receiver across the link.
        receiver.OfferReceived += offer => _ = outcome == TransferState.Rejected
            ? offer.RejectAsync("Recusado no teste.")
            : sender.CancelAsync(offer.Id);

        var sent = await sender.SendFileAsync(source).WaitAsync(StandInServerFixture.Timeout);

        Assert.Equal(outcome, sent.State);
        Assert.Equal(outcome, (await receiverFinal.Task.WaitAsync(StandInServerFixture.Timeout)).State);
        // Once a transfer reaches a final state, it is gone from ActiveTransfers on both sides.
        Assert.Empty(sender.ActiveTransfers);
        Assert.Empty(receiver.ActiveTransfers);
    }

    [Fact]
    public void A_receive_cancelled_while_a_chunk_is_written_ends_without_an_error()
    {
        var id = Guid.NewGuid();
        var cancelOnNextCheck = false;
        // Declared first so the permission lambda can refer to the manager it is passed to.
        FileTransferManager receiver = null!;
        // A conferência da permissão, logo antes da gravação do bloco, é onde o cancelamento entra.
        receiver = new FileTransferManager((_, _) => Task.CompletedTask, () =>
        {
            // The flag is cleared before cancelling so the cancel happens only once. CancelAsync
            // is waited on synchronously from inside the check.
            if (cancelOnNextCheck) { cancelOnNextCheck = false; receiver.CancelAsync(id).GetAwaiter().GetResult(); }
            return true;
        }, () => long.MaxValue, NullLogger.Instance);
        receiver.OfferReceived += offer => _ = offer.AcceptAsync(Path.Combine(_folder, "recebido.bin"));
        // No link is involved: outgoing frames are dropped, and frames are handed straight to
        // Handle. The offer declares 3 bytes and a 64-character hash.
        receiver.Handle(new PeerFrame(PeerMessageType.FileOffer,
            PeerMessages.EncodeFileOffer(new FileOfferMessage(id, "recebido.bin", 3, new string('0', 64)))));

        cancelOnNextCheck = true;
        // The chunk at offset 0 triggers the permission check just before its write, and that
        // check cancels the transfer.
        receiver.Handle(new PeerFrame(PeerMessageType.FileChunk, PeerMessages.EncodeFileChunk(id, 0, [1, 2, 3])));

        Assert.Empty(receiver.ActiveTransfers);
        // Neither a finished file nor a partial one is left in the folder.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Theory]
    [InlineData("..\\..\\Windows\\win.ini", ".._.._Windows_win.ini")]
    [InlineData("relatório: final?.pdf", "relatório_ final_.pdf")]
    [InlineData("con.txt", "_con.txt")]
    [InlineData(" .. ", "arquivo")]
    public void Offered_names_are_sanitized(string offered, string expected) =>
        Assert.Equal(expected, FileNameSanitizer.Sanitize(offered));

    [Fact]
    public void Unique_path_skips_existing_and_partial_files()
    {
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "");
        File.WriteAllText(Path.Combine(_folder, "a (1).txt" + FileTransferManager.PartialSuffix), "");

        // "a.txt" is taken, and "a (1).txt" counts as taken because its partial file exists, so
        // the next free name is "a (2).txt".
        Assert.Equal(Path.Combine(_folder, "a (2).txt"), FileNameSanitizer.UniquePath(_folder, "a.txt"));
    }
}
