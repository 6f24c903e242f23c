/*
 * Tests UpdateService end to end without a network. Publish signs a manifest with a test ECDSA
 * P-256 key and puts it and the setup bytes into a URL-to-bytes map, which the fake
 * IHttpClientFactory serves. Service builds an UpdateService given only the test key's public
 * half. CheckAsync must verify the signature and return the manifest only for a newer version,
 * DownloadAsync must keep the file only when its SHA-256 matches, and CompareVersions is tested on
 * its own.
 */
using System.Net;
using System.Security.Cryptography;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Update;
using Microsoft.Extensions.Options;
using Xunit;

namespace CyvaRex.Tests.Infrastructure;

public sealed class UpdateServiceTests : IDisposable
{
    private const string ManifestUrl = "http://127.0.0.1/latest.json";
    private const string SetupUrl = "http://127.0.0.1/CyvaRex-Setup.exe";
    private static readonly byte[] Setup = [1, 2, 3, 4, 5];
    /// <summary>
    /// A fresh key per test instance; its SPKI public key is the only one Service passes in.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// What the fake handler serves, keyed by full URL; Publish overwrites both entries.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("h1-update-").FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private UpdateService Service() => new(new Factory(_served), Options.Create(new UpdateOptions { ManifestUrl = ManifestUrl }),
        [Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo())]);

    private UpdateManifest Publish(string version, string sha256, string? signature = null)
    {
        // Unless a signature is supplied, the manifest is signed over its version, URL and hash,
        // so changing any one of them breaks it.
        var manifest = new UpdateManifest(version, SetupUrl, sha256, signature ?? UpdateSignature.Sign(_key, version, SetupUrl, sha256));
        _served[ManifestUrl] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest);
        _served[SetupUrl] = Setup;
        return manifest;
    }

    [Theory]
    [InlineData("99.0.0", true)]
    [InlineData("0.0.1", false)]
    public async Task Check_returns_a_signed_manifest_only_when_newer(string version, bool newer)
    {
        // The hash is the uppercase hex SHA-256 of the setup bytes, as Convert.ToHexString writes
        // it.
        Publish(version, Convert.ToHexString(SHA256.HashData(Setup)));

        var manifest = await Service().CheckAsync();

        // A high version comes back; a low one gives null rather than an error.
        Assert.Equal(newer ? version : null, manifest?.Version);
    }

    [Fact]
    public async Task Check_refuses_a_bad_signature()
    {
        var sha = Convert.ToHexString(SHA256.HashData(Setup));
        // The signature covers 99.0.1 while the manifest says 99.0.0, so verification fails and
        // CheckAsync throws.
        Publish("99.0.0", sha, UpdateSignature.Sign(_key, "99.0.1", SetupUrl, sha));

        await Assert.ThrowsAsync<InvalidDataException>(() => Service().CheckAsync());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_keeps_the_file_only_when_the_sha256_matches(bool matches)
    {
        // The mismatch case uses 64 'a' characters, a well-formed hex digest that doesn't match
        // the setup bytes.
        var manifest = Publish("99.0.0", matches ? Convert.ToHexString(SHA256.HashData(Setup)) : new string('a', 64));
        var path = Path.Combine(_dir, "setup.exe");

        // The download is started before the branch so both cases observe the same call.
        var download = Service().DownloadAsync(manifest, path);

        if (matches)
        {
            await download;
            Assert.Equal(Setup, File.ReadAllBytes(path));
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => download);
            // On a mismatch no file is left at the target path.
            Assert.False(File.Exists(path));
        }
    }

    /// <summary>
    /// 1.2 equals 1.2.0 because missing parts count as zero. 1.10.0 beats 1.9.9 because parts
    /// compare as numbers, not text. A non-numeric part counts as zero, so it sorts below 0.0.1.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("versão", "0.0.1", -1)]
    public void CompareVersions_pads_missing_parts_and_treats_text_as_zero(string left, string right, int expected) =>
        Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(left, right)));

    /// <summary>Serves fixed bytes per URL instead of the network.</summary>
    private sealed class Factory(Dictionary<string, byte[]> served) : IHttpClientFactory
    {
        /// <summary>
        /// Each client gets a new handler over the shared map, so later Publish calls are visible.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(served));

        private sealed class Handler(Dictionary<string, byte[]> served) : HttpMessageHandler
        {
            /// <summary>
            /// Unknown URLs get a 404 response rather than an exception.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(served.TryGetValue(request.RequestUri!.ToString(), out var body)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                    : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
