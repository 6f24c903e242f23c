/*
 * Checks JsonSettingsStore on a temp file. SaveAsync normalizes values before storing them, raises
 * Changed with the stored instance, and writes what a new store loads back. A corrupt file is
 * copied aside and replaced by defaults, with a warning.
 */
using CyvaRex.Infrastructure.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyvaRex.Tests.Infrastructure;

public sealed class JsonSettingsStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("h1-settings-").FullName;
    private string SettingsFile => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Save_normalizes_notifies_and_survives_a_reload()
    {
        using var store = new JsonSettingsStore(SettingsFile, NullLogger<JsonSettingsStore>.Instance);
        AppSettings? notified = null;
        store.Changed += (_, s) => notified = s;

        await store.SaveAsync(new AppSettings { FriendlyName = "  Sala 3  ", AccessCodeLifetimeMinutes = 90, StartWithWindows = false });

        Assert.Equal("Sala 3", store.Current.FriendlyName);
        // Surrounding spaces are trimmed and a 90-minute lifetime is brought down to 60.
        Assert.Equal(60, store.Current.AccessCodeLifetimeMinutes);
        // Changed hands out the very instance that Current returns, not a copy.
        Assert.Same(store.Current, notified);
        using var reloaded = new JsonSettingsStore(SettingsFile, NullLogger<JsonSettingsStore>.Instance);
        // RecentConnections is taken from the reloaded value so record equality isn't decided by
        // comparing two collection instances.
        Assert.Equal(store.Current with { RecentConnections = reloaded.Current.RecentConnections }, reloaded.Current);
        Assert.Null(reloaded.LoadWarning);
    }

    [Fact]
    public void Corrupt_file_is_kept_aside_and_defaults_are_used()
    {
        File.WriteAllText(SettingsFile, "{ não é json");

        using var store = new JsonSettingsStore(SettingsFile, NullLogger<JsonSettingsStore>.Instance);

        // Defaults are compared the same way, with the collection taken from the store itself.
        Assert.Equal(new AppSettings() with { RecentConnections = store.Current.RecentConnections }, store.Current);
        Assert.NotNull(store.LoadWarning);
        // The unreadable content is kept byte for byte in a file named with a corrupt- suffix.
        var backup = Assert.Single(Directory.GetFiles(_dir, "settings.json.corrupt-*"));
        Assert.Equal("{ não é json", File.ReadAllText(backup));
    }
}
