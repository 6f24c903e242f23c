/*
 * Keeps user preferences in a JSON file, loads them once at construction and exposes the
 * normalized result as Current. SaveAsync normalizes the settings and writes them to a sibling
 * .tmp file. It moves that file over the real one under a one-slot semaphore, then updates Current
 * and raises Changed. Unparsable content is copied to a timestamped backup, sets LoadWarning, and
 * falls back to defaults.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Infrastructure.Configuration;

/// <summary>
/// Persistência de preferências em arquivo JSON com substituição atômica (escreve em .tmp e troca).
/// Gravações são serializadas por trava.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ILogger<JsonSettingsStore> _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public JsonSettingsStore(string path, ILogger<JsonSettingsStore> logger)
    {
        _path = path;
        _logger = logger;
        // Load runs synchronously here, so Current is set before the store is usable; a missing
        // file yields defaults without writing anything.
        Current = Load();
    }

    /// <summary>Aviso a exibir quando o arquivo anterior estava corrompido e foi substituído pelos padrões.</summary>
    public string? LoadWarning { get; private set; }

    public AppSettings Current { get; private set; }

    /// <inheritdoc />
    public event EventHandler<AppSettings>? Changed;

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Normalizing once keeps the clamped values identical in the file, in Current and in the
        // Changed payload.
        AppSettings normalized = settings.Normalize();
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(normalized, JsonOptions), cancellationToken).ConfigureAwait(false);
            // Until this move, the previous file stays intact; a failed or cancelled write leaves
            // only the .tmp behind.
            File.Move(temp, _path, overwrite: true);
            Current = normalized;
        }
        finally
        {
            _writeLock.Release();
        }

        // Invoked after the lock is released, so handlers never run while holding the write lock.
        Changed?.Invoke(this, normalized);
    }

    public void Dispose() => _writeLock.Dispose();

    private AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new AppSettings();
        }

        try
        {
            string content = File.ReadAllText(_path);
            // A JSON literal null deserializes to null; the thrown JsonException sends it down the
            // same backup path as malformed content.
            return (JsonSerializer.Deserialize<AppSettings>(content, JsonOptions)
                ?? throw new JsonException("Arquivo vazio.")).Normalize();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Second-resolution UTC suffix; overwrite lets two failures within the same second
            // reuse one backup name.
            string backup = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            File.Copy(_path, backup, overwrite: true);
            LoadWarning = "O arquivo de configurações estava inválido e foi substituído pelos valores padrão. Cópia preservada em '" + Path.GetFileName(backup) + "'.";
            _logger.LogWarning(ex, "Configurações inválidas; usando padrões. Backup: {Backup}", backup);
            return new AppSettings();
        }
    }
}
