/*
 * Keeps device passwords in an in-memory map loaded once at construction from a protected file
 * next to the identity file, and rewrites the whole file after each change. All access goes
 * through one lock, with Persist called inside it so writes cannot interleave. An unreadable file
 * loads as an empty map; a failed write is only logged, and the in-memory change stays in place.
 */
using CyvaRex.Infrastructure;
using CyvaRex.Security.Identity;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyvaRex.Client.Services;

/// <summary>
/// Remembers the unattended password per device so the operator can reconnect
/// without typing it again. Protected with DPAPI (CurrentUser) with its own
/// purpose string.
/// </summary>
public sealed class SavedPasswordStore
{
    private readonly DpapiSecretProtector _protector = new(DataProtectionScope.CurrentUser, "UnattendedPasswords.v1");
    private readonly string _file;
    private readonly ILogger<SavedPasswordStore> _logger;
    /// <summary>
    /// Keyed by device id with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, string> _passwords;
    private readonly object _gate = new();

    public SavedPasswordStore(AppPaths paths, ILogger<SavedPasswordStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _logger = logger;
        // Stored in the same folder as the identity file.
        _file = Path.Combine(Path.GetDirectoryName(paths.IdentityFile)!, "unattended-passwords.bin");
        _passwords = Load();
    }

    public bool Has(string deviceId)
    {
        lock (_gate)
        {
            return _passwords.ContainsKey(deviceId);
        }
    }

    public string? Get(string deviceId)
    {
        lock (_gate)
        {
            return _passwords.GetValueOrDefault(deviceId);
        }
    }

    public void Save(string deviceId, string password)
    {
        // An empty id or password is ignored rather than stored; removing an entry is done through
        // Forget.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(password))
        {
            return;
        }
        lock (_gate)
        {
            _passwords[deviceId] = password;
            Persist();
        }
    }

    public void Forget(string deviceId)
    {
        lock (_gate)
        {
            // An unknown id leaves the file untouched.
            if (_passwords.Remove(deviceId))
            {
                Persist();
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(_file))
            {
                // A missing file means nothing has been saved yet.
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
            var protectedBytes = File.ReadAllBytes(_file);
            var json = _protector.Unprotect(protectedBytes);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // A file holding JSON null gives an empty map; loaded entries are copied into an
            // ordinal-keyed map, like a fresh one.
            return loaded is not null
                ? new Dictionary<string, string>(loaded, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // Logs only the exception type name.
            _logger.LogWarning("Senhas guardadas inválidas; serão ignoradas ({Reason})", ex.GetType().Name);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private void Persist()
    {
        try
        {
            // Creates the folder on the first save if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(_passwords);
            File.WriteAllBytes(_file, _protector.Protect(json));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            _logger.LogWarning(ex, "Não foi possível guardar a senha do acesso não supervisionado");
        }
    }
}
