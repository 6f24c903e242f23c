/*
 * Checks that a DeviceIdentity survives a PKCS#8 export and import with its id and fingerprint,
 * and that its signatures verify only with its own public key over the exact signed bytes.
 */
using CyvaRex.Security.Identity;
using Xunit;

namespace CyvaRex.Tests.Security;

public class DeviceIdentityTests
{
    [Fact]
    public void Exported_key_imports_back_with_the_same_id()
    {
        var now = DateTimeOffset.UtcNow;
        using var created = DeviceIdentity.CreateNew(now);
        using var imported = DeviceIdentity.ImportPkcs8(created.ExportForMachineService(), now);

        // The import gets only the key bytes and a time, so matching id and fingerprint show both
        // are derived from the key.
        Assert.Equal(created.Id, imported.Id);
        Assert.Equal(created.Fingerprint, imported.Fingerprint);
    }

    [Fact]
    public void Signature_verifies_only_against_its_own_key_and_data()
    {
        using var signer = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        using var other = DeviceIdentity.CreateNew(DateTimeOffset.UtcNow);
        byte[] data = [1, 2, 3];
        var signature = signer.Sign(data);

        Assert.True(DeviceIdentity.Verify(signer.PublicKeySpki, data, signature));
        Assert.False(DeviceIdentity.Verify(other.PublicKeySpki, data, signature));
        // Changing one byte of the data also fails verification.
        Assert.False(DeviceIdentity.Verify(signer.PublicKeySpki, [1, 2, 4], signature));
    }
}
