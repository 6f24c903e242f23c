using System.Security.Cryptography;
using CyvaRex.Core.Identity;
using CyvaRex.Security.Identity;

namespace CyvaRex.Infrastructure.Identity;

/// <summary>Owns the installation device identity and its regeneration.</summary>
public sealed class LocalDeviceService : IDisposable
{
    private readonly DeviceIdentityStore _store;
    private DeviceIdentityLoadResult _loaded;

    public LocalDeviceService(AppPaths paths, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Explicit CurrentUser scope for the protected identity key.
        _store = new DeviceIdentityStore(
            paths.IdentityFile,
            new DpapiSecretProtector(DataProtectionScope.CurrentUser, "DeviceKey.v1"),
            time);
        _loaded = _store.LoadOrCreate();
    }

    public event EventHandler? IdentityChanged;

    public DeviceIdentity Identity => _loaded.Identity;
    public DeviceId Id => _loaded.Identity.Id;
    public DeviceIdentityOrigin Origin => _loaded.Origin;
    public string OriginDetail => _loaded.Detail;

    /// <summary>Replaces the identity after a conflict; disposes the previous identity.</summary>
    public void RegenerateAfterConflict()
    {
        var previous = _loaded.Identity;
        // Swap first so IdentityChanged handlers read the new identity through Identity and Id.
        _loaded = _store.Regenerate("conflict");
        IdentityChanged?.Invoke(this, EventArgs.Empty);
        // Disposed only after the handlers have run; handlers must not keep the previous identity.
        previous.Dispose();
    }

    /// <summary>Replaces the identity when handing over to the machine service; disposes the previous identity.</summary>
    public void HandOverToMachineService()
    {
        var previous = _loaded.Identity;
        _loaded = _store.Regenerate("machine-service");
        IdentityChanged?.Invoke(this, EventArgs.Empty);
        previous.Dispose();
    }

    /// <summary>
    /// Only the current identity remains; each replaced identity was already disposed on
    /// regeneration.
    /// </summary>
    public void Dispose() => _loaded.Identity.Dispose();
}
