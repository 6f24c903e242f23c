/*
 * Sends and receives files between two peers, using a caller-supplied send delegate for outbound
 * messages and Handle for inbound frames. Each transfer is tracked by its Guid in one of two
 * concurrent maps: outgoing for transfers this side sends, incoming for transfers it receives. The
 * sending path hashes the file, offers it, waits for FileAccept or FileReject, then streams chunks
 * and stalls whenever unacknowledged bytes reach the window. After FileComplete it waits for the
 * receiver's FileResult. The receiving path registers the offer, waits for the UI to call
 * AcceptAsync or RejectAsync, then writes ordered chunks to a partial file while hashing them, and
 * on FileComplete checks the hash and renames the file. Every state change goes through Report,
 * which raises ProgressChanged.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Transport.Files;

/// <summary>
/// Envio e recebimento de arquivos e pastas por cima da sessão P2P, com uma camada de controle
/// própria: uma instância por sessão, ligada/desligada pela permissão (<see cref="IsAllowed"/>).
///
/// Fluxo num envio: o iniciador pergunta (FileOffer com o SHA-256 do conteúdo) e o destino
/// responde aceitando ou recusando; se aceitar, começa o envio dos blocos com controle de fluxo
/// por janela deslizante (até <see cref="Window"/> bytes sem confirmação). Ao fim, o destino
/// confere o SHA-256 — gravações são feitas num arquivo parcial (".cyvarex-parcial") e só viram
/// o arquivo final, com nome único, depois da integridade conferida. Pastas viram um único .zip
/// temporário antes do envio.
/// </summary>
public sealed class FileTransferManager : IAsyncDisposable
{
    /// <summary>
    /// Appended to the full destination path in AcceptAsync; the partial file is either deleted by
    /// Abort or renamed to the final name in OnCompleteAsync.
    /// </summary>
    public const string PartialSuffix = ".cyvarex-parcial";

    /// <summary>
    /// Upper bound of data per FileChunk, and also the FileStream buffer size on both ends; with
    /// the 4 MiB window, at most 16 chunks are unacknowledged.
    /// </summary>
    private const int ChunkSize = 256 * 1024;
    /// <summary>
    /// Example: Sent = 4 MiB with Acked = 0 stalls the sender; an ack of 1 MiB brings the gap to 3
    /// MiB and the loop resumes.
    /// </summary>
    private const long Window = 4L * 1024 * 1024; // bytes em voo sem confirmação
    /// <summary>
    /// Acks are cumulative byte counts, so about four acks arrive per full window.
    /// </summary>
    private const long AckEvery = 1L * 1024 * 1024; // o destino confirma a cada tantos bytes
    /// <summary>
    /// Also used by the receiver's timer in OnOfferAsync to reject offers nobody answers.
    /// </summary>
    private static readonly TimeSpan AcceptTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ResultTimeout = TimeSpan.FromMinutes(2);

    private readonly Func<PeerMessageType, byte[], Task> _send;
    /// <summary>
    /// Evaluated anew at each step (offer, each chunk, accept), so revoking permission takes effect
    /// at the next chunk rather than only at the start.
    /// </summary>
    private readonly Func<bool> _isAllowed;
    /// <summary>
    /// Read on each use; the limit is in bytes, and the messages divide by 1024 twice with integer
    /// truncation, so 1.5 MiB shows as "1 MB".
    /// </summary>
    private readonly Func<long> _maxBytes;
    private readonly ILogger _logger;
    /// <summary>
    /// Entries live from SendFileAsync start until its finally block; Handle ignores frames whose
    /// id is not here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Outgoing> _outgoing = new();
    /// <summary>
    /// Entries live from offer until completion, failure, rejection or cancel; removal from this
    /// map is what marks a transfer as finished.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Incoming> _incoming = new();

    public FileTransferManager(Func<PeerMessageType, byte[], Task> send, Func<bool> isAllowed,
        Func<long> maxBytes, ILogger logger)
    {
        _send = send;
        _isAllowed = isAllowed;
        _maxBytes = maxBytes;
        _logger = logger;
    }

    /// <summary>
    /// If nothing is subscribed, OnOfferAsync rejects every offer at once.
    /// </summary>
    public event Action<IncomingOffer>? OfferReceived;
    /// <summary>
    /// Raised on whatever thread calls Report, including the thread that calls Handle.
    /// </summary>
    public event Action<TransferProgress>? ProgressChanged;

    public bool IsAllowed => _isAllowed();
    /// <summary>
    /// A live view over both maps; callers that cancel while iterating must snapshot it, because
    /// cancelling removes entries.
    /// </summary>
    public IEnumerable<Guid> ActiveTransfers => _outgoing.Keys.Concat(_incoming.Keys);

    // ---------------------------------------------------------------- envio

    public async Task<TransferProgress> SendFolderAsync(string folder, CancellationToken cancellationToken = default)
    {
        // Trimming first keeps GetFileName from returning empty for a path that ends in a
        // separator, e.g. "C:\Docs\" gives "Docs".
        var root = Path.GetFileName(folder.TrimEnd('\\', '/'));
        // A fresh directory per call, so concurrent folder sends never share a zip path.
        var tempDir = Path.Combine(Path.GetTempPath(), "CyvaRex", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var zip = Path.Combine(tempDir, FileNameSanitizer.Sanitize(root) + ".zip");
        try
        {
            // includeBaseDirectory puts the folder name at the top of every archive entry; the
            // token given to Task.Run only prevents the zip from starting, not one already being
            // written.
            await Task.Run(() => ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Fastest, includeBaseDirectory: true), cancellationToken)
                .ConfigureAwait(false);
            // The whole send, including waiting for acceptance and result, finishes before the
            // finally block deletes the zip.
            return await SendFileAsync(zip, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Only IOException is swallowed here; any other exception from the delete propagates
            // to the caller.
            try { Directory.Delete(tempDir, recursive: true); } catch (IOException) { }
        }
    }

    public async Task<TransferProgress> SendFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // Registered before any check, so CancelAsync can find it; size 0 for a missing file lets
        // the failure still be reported through Report.
        var outgoing = new Outgoing(Guid.NewGuid(), FileNameSanitizer.Sanitize(info.Name), info.Exists ? info.Length : 0);
        _outgoing[outgoing.Id] = outgoing;
        // Cancels on either the caller's token or outgoing.Cancel, which CancelAsync and
        // OnRemoteCancel trip.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, outgoing.Cancel.Token);
        var ct = linked.Token;
        try
        {
            if (!_isAllowed()) return Report(outgoing, TransferState.Rejected, "Transferência de arquivos não autorizada nesta sessão.");
            if (!info.Exists) return Report(outgoing, TransferState.Failed, "Arquivo não encontrado.");
            // The receiver repeats this check against its own limit in OnOfferAsync.
            if (info.Length > _maxBytes())
                return Report(outgoing, TransferState.Rejected, $"Arquivo acima do limite de {_maxBytes() / 1024 / 1024} MB.");

            Report(outgoing, TransferState.Hashing, "Calculando a verificação de integridade…");
            // Uppercase hex of the whole file, sent in the offer so the receiver can verify what
            // it assembled.
            outgoing.Sha256 = await ComputeSha256Async(path, ct).ConfigureAwait(false);

            Report(outgoing, TransferState.WaitingAcceptance, "Aguardando o outro lado aceitar…");
            await _send(PeerMessageType.FileOffer,
                PeerMessages.EncodeFileOffer(new FileOfferMessage(outgoing.Id, outgoing.Name, outgoing.Size, outgoing.Sha256))).ConfigureAwait(false);
            // Completed by Handle on FileAccept (success) or FileReject (peer's status); after two
            // minutes WaitAsync throws TimeoutException, which ends up in the Failed branch.
            var decision = await outgoing.Accepted.Task.WaitAsync(AcceptTimeout, ct).ConfigureAwait(false);
            if (!decision.Success) return Report(outgoing, TransferState.Rejected, decision.Reason ?? "Recusado.");

            // Set only here so the reported speed excludes hashing and waiting; Report treats
            // Start == 0 as no speed yet.
            outgoing.Start = Stopwatch.GetTimestamp();
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, useAsync: true);
            var buffer = new byte[ChunkSize];
            // Bounded by the announced size: bytes appended to the file after hashing are not
            // sent, and a file that shrank makes ReadAsync return 0.
            while (outgoing.Sent < outgoing.Size)
            {
                // Janela deslizante: o destino confirma a cada AckEvery bytes recebidos.
                while (outgoing.Sent - Interlocked.Read(ref outgoing.Acked) >= Window)
                    await outgoing.AckSignal.WaitAsync(ct).ConfigureAwait(false);
                // Turning revocation into a cancellation routes it through the cancel branch,
                // which sends FileCancel with this message.
                if (!_isAllowed()) throw new OperationCanceledException("Permissão revogada.");
                var read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read == 0) throw new IOException("O arquivo mudou durante o envio.");
                await _send(PeerMessageType.FileChunk,
                    PeerMessages.EncodeFileChunk(outgoing.Id, outgoing.Sent, buffer.AsSpan(0, read))).ConfigureAwait(false);
                outgoing.Sent += read;
                Report(outgoing, TransferState.Transferring, throttle: true);
            }

            Report(outgoing, TransferState.Verifying, "O outro lado está conferindo a integridade…");
            // Sent only after every byte went out; the receiver then verifies the hash and answers
            // with FileResult.
            await _send(PeerMessageType.FileComplete, PeerMessages.EncodeTransferId(outgoing.Id)).ConfigureAwait(false);
            // Completed by Handle on FileResult, or by FailIncomingAsync on the other side
            // reporting a failure mid-transfer.
            var result = await outgoing.Result.Task.WaitAsync(ResultTimeout, ct).ConfigureAwait(false);
            return result.Success
                ? Report(outgoing, TransferState.Completed, "Entregue e conferido (SHA-256).")
                : Report(outgoing, TransferState.Failed, result.Reason ?? "Falha no outro lado.");
        }
        catch (OperationCanceledException ex)
        {
            // RemoteCancelReason, set by OnRemoteCancel before tripping the token, takes
            // precedence over the generic text in the report.
            await TrySendAsync(PeerMessageType.FileCancel, PeerMessages.EncodeFileStatus(new FileStatusMessage(outgoing.Id, false, ex.Message))).ConfigureAwait(false);
            return Report(outgoing, TransferState.Cancelled, outgoing.RemoteCancelReason ?? "Cancelada.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            _logger.LogWarning("Envio de arquivo {Id} falhou: {Reason}", outgoing.Id, ex.Message);
            await TrySendAsync(PeerMessageType.FileCancel, PeerMessages.EncodeFileStatus(new FileStatusMessage(outgoing.Id, false, ex.Message))).ConfigureAwait(false);
            return Report(outgoing, TransferState.Failed, ex is TimeoutException ? "Tempo esgotado esperando o outro lado." : ex.Message);
        }
        finally
        {
            // After removal, late acks or results for this id are ignored by Handle.
            _outgoing.TryRemove(outgoing.Id, out _);
        }
    }

    /// <summary>
    /// For an outgoing transfer, this only trips its token; the send loop's catch block then sends
    /// FileCancel and reports. For an incoming one, it removes, notifies, aborts and reports here.
    /// </summary>
    public async Task CancelAsync(Guid id, string reason = "Cancelada pelo usuário.")
    {
        if (_outgoing.TryGetValue(id, out var outgoing))
        {
            await outgoing.Cancel.CancelAsync().ConfigureAwait(false);
            return;
        }
        if (_incoming.TryRemove(id, out var incoming))
        {
            await TrySendAsync(PeerMessageType.FileCancel, PeerMessages.EncodeFileStatus(new FileStatusMessage(id, false, reason))).ConfigureAwait(false);
            incoming.Abort();
            Report(incoming, TransferState.Cancelled, reason);
        }
    }

    public async Task CancelAllAsync(string reason)
    {
        // ToList snapshots the ids, because CancelAsync removes entries from the maps being
        // enumerated.
        foreach (var id in ActiveTransfers.ToList())
            await CancelAsync(id, reason).ConfigureAwait(false);
    }

    /// <summary>Cancela o que estiver em curso, sinalizando o outro lado.</summary>
    public async ValueTask DisposeAsync() => await CancelAllAsync("Sessão encerrada.").ConfigureAwait(false);

    /// <summary>Mensagens de controle/dados chegando do outro lado.</summary>
    public bool Handle(PeerFrame frame)
    {
        // Returns false for non-file message types so the caller can route them elsewhere.
        // OnOfferAsync, OnCompleteAsync and failures started from OnChunk are not awaited, so
        // Handle returns before they finish, while chunks are written synchronously in call order,
        // which the offset check depends on.
        switch (frame.Type)
        {
            case PeerMessageType.FileOffer:
                OnOfferAsync(PeerMessages.DecodeFileOffer(frame.Payload));
                return true;
            case PeerMessageType.FileAccept:
                // FileAccept carries only the id, so a success status is built here; TrySetResult
                // makes duplicate or late answers no-ops.
                if (_outgoing.TryGetValue(PeerMessages.DecodeTransferId(frame.Payload), out var accepted))
                    accepted.Accepted.TrySetResult(new FileStatusMessage(accepted.Id, true, null));
                return true;
            case PeerMessageType.FileReject:
            {
                var status = PeerMessages.DecodeFileStatus(frame.Payload);
                if (_outgoing.TryGetValue(status.TransferId, out var pending))
                    pending.Accepted.TrySetResult(status);
                return true;
            }
            case PeerMessageType.FileAck:
            {
                var (id, received) = PeerMessages.DecodeFileAck(frame.Payload);
                if (_outgoing.TryGetValue(id, out var outgoing))
                {
                    // Exchange, not add: the ack holds the cumulative received count, so the
                    // newest value replaces the old one.
                    Interlocked.Exchange(ref outgoing.Acked, received);
                    outgoing.AckSignal.Release();
                }
                return true;
            }
            case PeerMessageType.FileResult:
            {
                var status = PeerMessages.DecodeFileStatus(frame.Payload);
                if (_outgoing.TryGetValue(status.TransferId, out var outgoing)) outgoing.Result.TrySetResult(status);
                return true;
            }
            case PeerMessageType.FileChunk:
                OnChunk(frame.Payload);
                return true;
            case PeerMessageType.FileComplete:
                OnCompleteAsync(PeerMessages.DecodeTransferId(frame.Payload));
                return true;
            case PeerMessageType.FileCancel:
                // The id may belong to either direction, so OnRemoteCancel checks both maps.
                OnRemoteCancel(PeerMessages.DecodeFileStatus(frame.Payload));
                return true;
            default:
                return false;
        }
    }

    // ---------------------------------------------------------------- recebimento (chamadas pela UI)

    internal async Task AcceptAsync(IncomingOffer offer, string destinationPath)
    {
        // Silently ignores an offer that already expired or was cancelled, and a second accept for
        // one already accepted (its Stream is set).
        if (!_incoming.TryGetValue(offer.Id, out var incoming) || incoming.Stream is not null) return;
        if (!_isAllowed()) { await RejectAsync(offer.Id, "Transferência de arquivos não autorizada nesta sessão.").ConfigureAwait(false); return; }
        try
        {
            incoming.Destination = Path.GetFullPath(destinationPath);
            // Keeping the partial next to the destination keeps the final File.Move on the same
            // directory.
            incoming.PartialPath = incoming.Destination + PartialSuffix;
            // Opened before FileAccept is sent, so the first chunk can only arrive once Stream is
            // set; Create truncates a leftover partial, and writes are synchronous because OnChunk
            // writes synchronously.
            incoming.Stream = new FileStream(incoming.PartialPath, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, useAsync: false);
            incoming.Start = Stopwatch.GetTimestamp();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            await RejectAsync(offer.Id, "Não foi possível gravar no destino escolhido: " + ex.Message).ConfigureAwait(false);
            return;
        }
        Report(incoming, TransferState.Transferring);
        await TrySendAsync(PeerMessageType.FileAccept, PeerMessages.EncodeTransferId(offer.Id)).ConfigureAwait(false);
    }

    internal async Task RejectAsync(Guid id, string reason)
    {
        // Sends FileReject even when no entry exists, so this works for offers already removed
        // too.
        if (_incoming.TryRemove(id, out var incoming))
        {
            incoming.Abort();
            Report(incoming, TransferState.Rejected, reason);
        }
        await TrySendAsync(PeerMessageType.FileReject, PeerMessages.EncodeFileStatus(new FileStatusMessage(id, false, reason))).ConfigureAwait(false);
    }

    private async Task OnOfferAsync(FileOfferMessage offer)
    {
        // Both checks run before registering, so rejected offers never enter _incoming.
        if (!_isAllowed())
        {
            await TrySendAsync(PeerMessageType.FileReject, PeerMessages.EncodeFileStatus(new FileStatusMessage(offer.TransferId, false, "Transferência de arquivos não autorizada nesta sessão."))).ConfigureAwait(false);
            return;
        }
        if (offer.Size > _maxBytes())
        {
            await TrySendAsync(PeerMessageType.FileReject, PeerMessages.EncodeFileStatus(new FileStatusMessage(offer.TransferId, false, $"Arquivo acima do limite de {_maxBytes() / 1024 / 1024} MB do outro computador."))).ConfigureAwait(false);
            return;
        }
        var incoming = new Incoming(offer.TransferId, FileNameSanitizer.Sanitize(offer.Name), offer.Size, offer.Sha256);
        // A repeated offer with an id already present is dropped.
        if (!_incoming.TryAdd(incoming.Id, incoming)) return;
        Report(incoming, TransferState.WaitingAcceptance, "Aguardando sua decisão…");
        if (OfferReceived is null)
        {
            await RejectAsync(incoming.Id, "Este computador não pode receber arquivos agora.").ConfigureAwait(false);
            return;
        }
        OfferReceived(new IncomingOffer(this, offer));
        // Se ninguém decidir em tempo hábil, recusa para não ficar preso.
        _ = Task.Delay(AcceptTimeout).ContinueWith(async _ =>
        {
            if (_incoming.TryGetValue(incoming.Id, out var pending) && pending.Stream is null)
                await RejectAsync(incoming.Id, "Sem resposta de quem recebe.").ConfigureAwait(false);
        }, TaskScheduler.Default);
    }

    private void OnChunk(byte[] payload)
    {
        var (id, offset, data) = PeerMessages.DecodeFileChunk(payload);
        // The stream is read once: a cancel on another thread may clear it while this chunk is written.
        if (!_incoming.TryGetValue(id, out var incoming) || incoming.Stream is not { } stream) return;
        string? error = null;
        if (!_isAllowed()) error = "Permissão revogada.";
        else if (offset != incoming.Received) error = "Bloco fora de ordem.";
        else if (incoming.Received + data.Length > incoming.Size) error = "Mais dados do que o tamanho anunciado.";
        if (error is not null) { FailIncomingAsync(incoming, error); return; }
        try
        {
            stream.Write(data.Span);
            // Hashing in write order means the final hash covers exactly the bytes in the partial
            // file.
            incoming.Hash.AppendData(data.Span);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { FailIncomingAsync(incoming, "Erro ao gravar: " + ex.Message); return; }
        incoming.Received += data.Length;
        // With 256 KiB chunks, an ack goes out every fourth chunk, plus one at the exact end even
        // if less than 1 MiB came since the last ack.
        if (incoming.Received - incoming.LastAck >= AckEvery || incoming.Received == incoming.Size)
        {
            incoming.LastAck = incoming.Received;
            _ = TrySendAsync(PeerMessageType.FileAck, PeerMessages.EncodeFileAck(id, incoming.Received));
        }
        Report(incoming, TransferState.Transferring, throttle: true);
    }

    private async Task OnCompleteAsync(Guid id)
    {
        if (!_incoming.TryGetValue(id, out var incoming) || incoming.Stream is null) return;
        // Catches a FileComplete that arrives before all announced bytes were written.
        if (incoming.Received != incoming.Size)
        {
            await FailIncomingAsync(incoming, "Arquivo incompleto.").ConfigureAwait(false);
            return;
        }
        Report(incoming, TransferState.Verifying, "Conferindo a integridade…");
        try
        {
            await incoming.Stream.FlushAsync().ConfigureAwait(false);
            // The stream must be closed before the move, because it was opened with
            // FileShare.None.
            await incoming.Stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (IOException ex) { await FailIncomingAsync(incoming, "Erro ao gravar: " + ex.Message).ConfigureAwait(false); return; }
        incoming.Stream = null;
        // Both sides are uppercase hex: ToHexString yields uppercase and the expected value is
        // uppercased, so a lowercase offer still matches; different lengths make FixedTimeEquals
        // return false.
        var actual = Convert.ToHexString(incoming.Hash.GetHashAndReset());
        incoming.Hash.Dispose();
        // Comparação em tempo constante.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(actual),
                System.Text.Encoding.ASCII.GetBytes(incoming.Sha256.ToUpperInvariant())))
        {
            await FailIncomingAsync(incoming, "A verificação SHA-256 não confere: o arquivo foi descartado.").ConfigureAwait(false);
            return;
        }
        try
        {
            // If the destination was taken meanwhile, UniquePath picks another name; overwrite
            // false makes any later collision an IOException, handled below.
            var finalPath = File.Exists(incoming.Destination)
                ? FileNameSanitizer.UniquePath(Path.GetDirectoryName(incoming.Destination)!, Path.GetFileName(incoming.Destination))
                : incoming.Destination;
            File.Move(incoming.PartialPath!, finalPath, overwrite: false);
            incoming.Destination = finalPath;
            MarkAsDownloaded(finalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await FailIncomingAsync(incoming, "Não foi possível concluir a gravação: " + ex.Message).ConfigureAwait(false);
            return;
        }
        // Removed before reporting and answering, so a FileCancel arriving now no longer finds the
        // transfer.
        _incoming.TryRemove(id, out _);
        Report(incoming, TransferState.Completed, incoming.Destination);
        await TrySendAsync(PeerMessageType.FileResult, PeerMessages.EncodeFileStatus(new FileStatusMessage(id, true, null))).ConfigureAwait(false);
    }

    private void OnRemoteCancel(FileStatusMessage status)
    {
        if (_incoming.TryRemove(status.TransferId, out var incoming))
        {
            incoming.Abort();
            Report(incoming, TransferState.Cancelled, "Cancelada pelo outro lado: " + status.Reason);
        }
        if (_outgoing.TryGetValue(status.TransferId, out var outgoing))
        {
            // The reason is stored before cancelling so the send loop's cancel branch reports it
            // instead of the generic text.
            outgoing.RemoteCancelReason = "Cancelada pelo outro lado: " + status.Reason;
            outgoing.Cancel.Cancel();
        }
    }

    private async Task FailIncomingAsync(Incoming incoming, string reason)
    {
        // The TryRemove gate lets only the first failure for a transfer run the cleanup, report
        // and reply.
        if (!_incoming.TryRemove(incoming.Id, out _)) return; // já falhou/cancelou
        incoming.Abort();
        _logger.LogWarning("Recebimento de arquivo {Id} falhou: {Reason}", incoming.Id, reason);
        Report(incoming, TransferState.Failed, reason);
        // The sender's Result wait consumes this and reports Failed with this reason.
        await TrySendAsync(PeerMessageType.FileResult, PeerMessages.EncodeFileStatus(new FileStatusMessage(incoming.Id, false, reason))).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- estado compartilhado

    private abstract class Transfer(Guid id, string name, long size)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public string? Sha256 { get; set; }
        /// <summary>
        /// Stopwatch timestamp of when data started flowing; 0 means not started.
        /// </summary>
        public long Start { get; set; }
        /// <summary>
        /// Timestamp of the last raised ProgressChanged, used by Report's 250 ms throttle.
        /// </summary>
        public long LastReport { get; set; }
    }

    private sealed class Outgoing(Guid id, string name, long size) : Transfer(id, name, size)
    {
        public long Sent { get; set; } // bytes já transmitidos
        /// <summary>
        /// A plain field so Interlocked.Read and Exchange can take it by ref; Handle writes it
        /// while the send loop reads it.
        /// </summary>
        public long Acked; // confirmados pelo destino
        public string? RemoteCancelReason { get; set; }
        public CancellationTokenSource Cancel { get; } = new();
        /// <summary>
        /// Starts at zero; each ack releases it once to wake the windowed send loop.
        /// </summary>
        public SemaphoreSlim AckSignal { get; } = new(0);
        /// <summary>
        /// Continuations run asynchronously so the sender does not resume inline on the thread
        /// calling Handle.
        /// </summary>
        public TaskCompletionSource<FileStatusMessage> Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<FileStatusMessage> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Incoming : Transfer
    {
        public Incoming(Guid id, string name, long size, string sha256) : base(id, name, size) => Sha256 = sha256;
        /// <summary>
        /// Hides the base property to expose it as non-null, since the offer always supplies a
        /// hash.
        /// </summary>
        public new string Sha256 { get => base.Sha256!; set => base.Sha256 = value; }
        public FileStream? Stream { get; set; }
        public string Destination { get; set; } = "";
        public string? PartialPath { get; set; }
        /// <summary>
        /// Disposed either by Abort or by OnCompleteAsync after the final hash is taken.
        /// </summary>
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public long Received { get; set; }
        public long LastAck { get; set; }

        /// <summary>
        /// Closes the stream, deletes the partial file, and disposes the hash even if deletion
        /// throws IOException.
        /// </summary>
        public void Abort()
        {
            try
            {
                Stream?.Dispose();
                Stream = null;
                if (PartialPath is not null && File.Exists(PartialPath)) File.Delete(PartialPath);
            }
            catch (IOException) { /* melhor esforço */ }
            finally { Hash.Dispose(); }
        }
    }

    /// <summary>
    /// Speed is transferred bytes over seconds since Start, e.g. 10 MiB after 4 s gives 2.5 MiB/s.
    /// The progress object is always returned, but a throttled call raises the event only when 250
    /// ms have passed since the last raised one.
    /// </summary>
    private TransferProgress Report(Transfer t, TransferState state, string? message = null, bool throttle = false)
    {
        var now = Stopwatch.GetTimestamp();
        // Any transfer that is not Outgoing is cast to Incoming.
        var transferred = t is Outgoing o ? o.Sent : ((Incoming)t).Received;
        var seconds = t.Start == 0 ? 0 : Stopwatch.GetElapsedTime(t.Start).TotalSeconds;
        var progress = new TransferProgress(t.Id, t.Name, t is Outgoing, t.Size, transferred,
            seconds > 0 ? transferred / seconds : 0, state, message, t.Sha256);
        if (throttle && Stopwatch.GetElapsedTime(t.LastReport, now).TotalMilliseconds < 250) return progress;
        t.LastReport = now;
        ProgressChanged?.Invoke(progress);
        return progress;
    }

    private async Task TrySendAsync(PeerMessageType type, byte[] payload)
    {
        // Only IOException, ObjectDisposedException and InvalidOperationException are swallowed;
        // other exceptions from the send delegate propagate.
        try { await _send(type, payload).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            /* sessão fechando — o resto é limpeza de qualquer jeito */
        }
    }

    /// <summary>Marca o arquivo recebido com Zone.Identifier=3 (Mark of the Web): assim traz o aviso "veio da internet" que o Windows aplica a downloads, em vez de abrir como arquivo local de confiança. Falhar em gravar não pode quebrar a transferência.</summary>
    private void MarkAsDownloaded(string path)
    {
        try
        {
            // The ":Zone.Identifier" suffix targets an NTFS alternate data stream on the file, not
            // a separate file.
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // melhor esforço: ADS pode não existir no volume (ex.: FAT32), sem impacto no arquivo em si
            _logger.LogDebug("Marca de origem não gravada em {Path}: {Reason}", Path.GetFileName(path), ex.Message);
        }
    }

    /// <summary>
    /// Reads with a 1 MiB buffer and returns 64 uppercase hex characters; hashing stops if the
    /// token is cancelled.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }
}
