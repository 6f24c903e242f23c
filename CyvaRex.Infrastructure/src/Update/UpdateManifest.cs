/*
 * Defines the update manifest, a source-generated JSON context that reads its property names
 * case-insensitively, and an ECDSA P-256 signing scheme over the manifest fields. Sign and Verify
 * both build their bytes through Payload, so a signature checks out only if version, URL and hash
 * match what was signed. The hash is lowercased, so "ABC" and "abc" give the same bytes.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace CyvaRex.Infrastructure.Update;

/// <summary>Manifesto publicado da versão mais nova: instalador, seu SHA-256 e a assinatura de <see cref="UpdateSignature"/>.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, string Signature);

[JsonSerializable(typeof(UpdateManifest))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal sealed partial class UpdateJsonContext : JsonSerializerContext;

/// <summary>Signed bytes = version + url + sha.</summary>
public static class UpdateSignature
{
    /// <summary>
    /// The fixed prefix keeps these signatures from being accepted for any payload that lacks it.
    /// </summary>
    private const string Domain = "cyvarex-update-v1";

    /// <summary>
    /// The newline after each field keeps one field's text from shifting into the next.
    /// </summary>
    public static byte[] Payload(string version, string url, string sha256)
        => System.Text.Encoding.UTF8.GetBytes($"{Domain}\n{version}\n{url}\n{sha256.ToLowerInvariant()}\n");

    public static string Sign(ECDsa key, string version, string url, string sha256)
    {
        ArgumentNullException.ThrowIfNull(key);
        // P1363 gives raw r||s, 64 bytes for P-256; Verify expects the same layout, so DER-encoded
        // signatures fail.
        return Convert.ToBase64String(key.SignData(
            Payload(version, url, sha256), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static bool Verify(
        string signature, string version, string url, string sha256,
        IReadOnlyList<string>? trustedKeys = null)
    {
        if (string.IsNullOrWhiteSpace(signature)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }
        var payload = Payload(version, url, sha256);
        // A null list falls back to the built-in keys; an empty list accepts nothing.
        foreach (var der in trustedKeys ?? TrustedPublicKeys)
        {
            try
            {
                using var ec = ECDsa.Create();
                // A key that is not valid base64 or not an importable public key is skipped.
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(der), out _);
                if (ec.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { /* unusable key: try the next one */ }
        }
        // Reached when no key verifies, including when every key was skipped.
        return false;
    }

    /// <summary>Release-signing public keys (DER/base64, P-256 SPKI).</summary>
    public static readonly IReadOnlyList<string> TrustedPublicKeys = new[]
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEG/AaEwAOOhOnEVXf+aLjbdSEAoNVoAHQNWvHStPYkEzBk4oRB33K1CMgYeCtzPMRG8+rAMcugvEIVqgUxgTlzA=="
    };
}
