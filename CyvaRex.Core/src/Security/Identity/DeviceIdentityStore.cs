using System.Security.Cryptography;
using System.Text.Json;

namespace CyvaRex.Security.Identity;

/// <summary>De onde veio a identidade carregada.</summary>
public enum DeviceIdentityOrigin
{
    /// <summary>Lida do arquivo salvo.</summary>
    Loaded,
    /// <summary>Criada agora: primeira execução ou regeneração pedida.</summary>
    Generated,
    /// <summary>O arquivo salvo não pôde ser lido e uma nova identidade o substituiu.</summary>
    Recovered,
}

/// <summary>A identidade e como ela foi obtida; <see cref="Detail"/> explica a origem para o log.</summary>
public sealed record DeviceIdentityLoadResult(DeviceIdentity Identity, DeviceIdentityOrigin Origin, string Detail);

/// <summary>
/// Guarda a chave privada da identidade num arquivo JSON, protegida pelo <see cref="DpapiSecretProtector"/>.
/// A escrita vai para um arquivo ao lado e troca de uma vez.
/// </summary>
public sealed class DeviceIdentityStore(string path, DpapiSecretProtector protector, TimeProvider time)
{
    private sealed record StoredIdentity(DateTimeOffset CreatedAt, string ProtectedKey);

    public bool Exists => File.Exists(path);

    /// <summary>Lê a identidade salva; lança se o arquivo falta, está ilegível ou não se abre.</summary>
    public DeviceIdentity LoadExisting()
    {
        var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path))
            ?? throw new JsonException("Arquivo de identidade vazio.");
        var pkcs8 = protector.Unprotect(Convert.FromBase64String(stored.ProtectedKey));
        try
        {
            return DeviceIdentity.ImportPkcs8(pkcs8, stored.CreatedAt);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    public void Store(DeviceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var pkcs8 = identity.ExportForMachineService();
        try
        {
            var json = JsonSerializer.Serialize(new StoredIdentity(identity.CreatedAt, Convert.ToBase64String(protector.Protect(pkcs8))));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, json);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>
    /// Carrega a identidade salva ou cria uma. Um arquivo que não se lê (JSON inválido, chave que a DPAPI
    /// não abre) é substituído por uma identidade nova; erros de disco chegam ao chamador.
    /// </summary>
    public DeviceIdentityLoadResult LoadOrCreate()
    {
        if (!Exists)
            return Create(DeviceIdentityOrigin.Generated, "primeira execução");
        try
        {
            return new DeviceIdentityLoadResult(LoadExisting(), DeviceIdentityOrigin.Loaded, "identidade salva");
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            return Create(DeviceIdentityOrigin.Recovered, $"identidade salva ilegível ({ex.Message})");
        }
    }

    /// <summary>Cria e salva uma identidade nova no lugar da atual.</summary>
    public DeviceIdentityLoadResult Regenerate(string reason) => Create(DeviceIdentityOrigin.Generated, reason);

    private DeviceIdentityLoadResult Create(DeviceIdentityOrigin origin, string detail)
    {
        var identity = DeviceIdentity.CreateNew(time.GetUtcNow());
        Store(identity);
        return new DeviceIdentityLoadResult(identity, origin, detail);
    }
}
