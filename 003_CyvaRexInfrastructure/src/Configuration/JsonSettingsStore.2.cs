using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Infrastructure.Configuration;

/// <summary>
/// Persiste <see cref="AppSettings"/> num arquivo JSON no dispositivo, com
/// escrita atômica (arquivo temporário + troca) e recuperação de arquivo
/// corrompido: um arquivo inválido é preservado com sufixo ".corrupt-" para
/// diagnóstico e os valores padrão são adotados (com aviso em log).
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
    // Loaded in the constructor, so Current is never null after construction.
    Current = Load();
  }

  public AppSettings Current { get; private set; }

  /// <summary>Aviso de recuperação (ex.: arquivo corrompido) exibido na UI.</summary>
  public string? LoadWarning { get; private set; }

  public event EventHandler<AppSettings>? Changed;

  public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(settings);
    // Normalizing before taking the lock means the file, Current and the Changed event all see the
    // same clamped values.
    var normalized = settings.Normalize();

    // One writer at a time, so concurrent saves cannot interleave on the shared ".tmp" file.
    await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      // The directory may not exist on first save. The path must have a directory part, or
      // GetDirectoryName returns null.
      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      var temp = _path + ".tmp";
      await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(normalized, JsonOptions), cancellationToken)
                .ConfigureAwait(false);
      // Writing to a temp file and then moving it over the target means a failed write leaves the
      // previous file intact.
      File.Move(temp, _path, overwrite: true);

      // Current changes only after the file is replaced, so a failed save keeps the old in-memory
      // value.
      Current = normalized;
    }
    finally
    {
      _writeLock.Release();
    }

    // Raised outside the lock, so a handler that calls SaveAsync again does not deadlock on the
    // semaphore.
    Changed?.Invoke(this, normalized);
  }

  private AppSettings Load()
  {
    // A missing file is a first run: defaults are used with no warning and no backup.
    if (!File.Exists(_path)) return new AppSettings();

    try
    {
      var json = File.ReadAllText(_path);
      var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)
                     ?? throw new JsonException("Arquivo vazio.");
      return settings.Normalize();
    }
    catch (Exception ex) when (ex is JsonException or NotSupportedException)
    {
      // A UTC timestamp to the second keeps backups from separate runs apart. A second failure
      // within the same second overwrites the first backup.
      var backup = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
      File.Copy(_path, backup, overwrite: true);
      LoadWarning = $"O arquivo de configurações estava inválido e foi substituído pelos valores padrão. Cópia preservada em '{Path.GetFileName(backup)}'.";
      _logger.LogWarning(ex, "Configurações inválidas; usando padrões. Backup: {Backup}", backup);
      // The damaged file stays in place until the next SaveAsync replaces it.
      return new AppSettings();
    }
  }

  public void Dispose() => _writeLock.Dispose();
}
