using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaRex.Core.Audit;

namespace CyvaRex.Infrastructure.Audit;

/// <summary>
/// Log de auditoria em arquivos mensais ("audit-aaaa-MM.jsonl", uma entrada por linha). Cada entrada
/// leva o hash da anterior do mesmo arquivo e o seu próprio, SHA-256 de (hash anterior + "\n" + evento
/// em JSON): apagar ou alterar uma linha quebra a cadeia dali em diante.
/// </summary>
public sealed class HashChainedAuditLog(string directory, TimeProvider time) : IAuditLog
{
    /// <summary>Hash anterior da primeira entrada de cada arquivo.</summary>
    private static readonly string Genesis = new('0', 64);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly SemaphoreSlim _lock = new(1, 1);
    private string? _chainFile;
    private string _lastHash = Genesis;

    private sealed record Entry(string Previous, string Hash, AuditEvent Event);

    public async Task AppendAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(directory);
            var file = FileFor(auditEvent.Timestamp);
            // A new month, or the first append since start, continues the chain from that file's last line.
            if (file != _chainFile)
            {
                _lastHash = (await ReadEntriesAsync(file, cancellationToken).ConfigureAwait(false)).LastOrDefault()?.Hash ?? Genesis;
                _chainFile = file;
            }

            var hash = Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(_lastHash + "\n" + JsonSerializer.Serialize(auditEvent, Json))));
            var line = JsonSerializer.Serialize(new Entry(_lastHash, hash, auditEvent), Json);
            await File.AppendAllTextAsync(file, line + "\n", cancellationToken).ConfigureAwait(false);
            _lastHash = hash;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Os eventos mais recentes primeiro, até <paramref name="maxCount"/>.</summary>
    public async Task<IReadOnlyList<AuditEvent>> ReadRecentAsync(int maxCount, CancellationToken cancellationToken = default)
    {
        var result = new List<AuditEvent>();
        if (!Directory.Exists(directory))
            return result;
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The names sort by month, so the newest file comes first.
            foreach (var file in Directory.EnumerateFiles(directory, "audit-*.jsonl").OrderDescending(StringComparer.Ordinal))
            {
                var entries = await ReadEntriesAsync(file, cancellationToken).ConfigureAwait(false);
                for (var i = entries.Count - 1; i >= 0 && result.Count < maxCount; i--)
                    result.Add(entries[i].Event);
                if (result.Count >= maxCount)
                    break;
            }
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Apaga os arquivos dos meses anteriores aos últimos <paramref name="months"/> meses completos (o mês
    /// corrente fica sempre). Devolve quantos arquivos foram apagados.
    /// </summary>
    public int ApplyRetention(int months)
    {
        if (!Directory.Exists(directory))
            return 0;
        var now = time.GetUtcNow();
        var oldestKept = new DateTime(now.Year, now.Month, 1).AddMonths(-months);
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "audit-*.jsonl"))
        {
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file)["audit-".Length..], "yyyy-MM",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var month) && month < oldestKept)
            {
                File.Delete(file);
                removed++;
            }
        }
        return removed;
    }

    private string FileFor(DateTimeOffset timestamp) =>
        Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"audit-{timestamp.UtcDateTime:yyyy-MM}.jsonl"));

    private static async Task<List<Entry>> ReadEntriesAsync(string file, CancellationToken cancellationToken)
    {
        if (!File.Exists(file))
            return [];
        var lines = await File.ReadAllLinesAsync(file, cancellationToken).ConfigureAwait(false);
        return [.. lines.Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<Entry>(l, Json)!)];
    }
}
