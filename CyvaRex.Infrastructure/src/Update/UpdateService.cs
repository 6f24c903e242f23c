using System.Net.Http.Json;
using System.Security.Cryptography;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using Microsoft.Extensions.Options;

namespace CyvaRex.Infrastructure.Update;

/// <summary>
/// Busca o manifesto de atualização (cliente HTTP "update"), confere a assinatura e baixa o instalador
/// conferindo o SHA-256. Usado pela verificação do app e pelo atualizador do serviço.
/// </summary>
public sealed class UpdateService(
    IHttpClientFactory httpClients,
    IOptions<UpdateOptions> options,
    IReadOnlyList<string>? trustedKeys = null)
{
    /// <summary>
    /// Compara versões "maior.menor[.revisão[.build]]"; partes ausentes valem 0 ("1.2" = "1.2.0") e um
    /// texto que não é versão vale 0.0.0.0.
    /// </summary>
    public static int CompareVersions(string left, string right) => Parse(left).CompareTo(Parse(right));

    /// <summary>
    /// O manifesto publicado, se a versão dele é mais nova que a que corre; null se não é. Lança
    /// <see cref="InvalidDataException"/> se a assinatura não confere, e os erros de rede do HttpClient.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var client = httpClients.CreateClient("update");
        var manifest = await client.GetFromJsonAsync(options.Value.ManifestUrl, UpdateJsonContext.Default.UpdateManifest, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Manifesto de atualização vazio.");
        if (!UpdateSignature.Verify(manifest.Signature, manifest.Version, manifest.Url, manifest.Sha256, trustedKeys))
            throw new InvalidDataException("A assinatura do manifesto de atualização não confere.");
        return CompareVersions(manifest.Version, DiagnosticsService.AppVersion) > 0 ? manifest : null;
    }

    /// <summary>
    /// Baixa o instalador do manifesto para <paramref name="destinationPath"/>. Se o SHA-256 não confere,
    /// apaga o arquivo e lança <see cref="InvalidDataException"/>.
    /// </summary>
    public async Task DownloadAsync(UpdateManifest manifest, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        using var client = httpClients.CreateClient("update");
        string actual;
        await using (var source = await client.GetStreamAsync(manifest.Url, cancellationToken).ConfigureAwait(false))
        await using (var file = File.Create(destinationPath))
        {
            await source.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            file.Position = 0;
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
        }

        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new InvalidDataException("O SHA-256 do instalador baixado não confere com o manifesto.");
        }
    }

    private static Version Parse(string text) =>
        Version.TryParse(text, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : new Version(0, 0, 0, 0);
}
