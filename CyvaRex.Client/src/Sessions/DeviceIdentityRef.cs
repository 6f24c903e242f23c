/*
 * Wraps a device identity so its display id and fingerprint can be shown, and joins both into one
 * culture-independent line of text.
 */
using System.Globalization;

using CyvaRex.Security.Identity;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Referência à identidade do dispositivo para exibição: id formatado e fingerprint.
/// </summary>
public sealed record DeviceIdentityRef(DeviceIdentity Identity)
{
    public string Display => Identity.Id.ToDisplayString();

    public string Fingerprint => Identity.Fingerprint;

    /// <summary>
    /// Invariant culture keeps the text the same on every locale, in the form "Display
    /// (Fingerprint)".
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Display} ({Fingerprint})");
}
