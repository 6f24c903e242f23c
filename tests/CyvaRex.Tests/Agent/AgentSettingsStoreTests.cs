/*
 * Checks that AgentSettingsStore saves settings into a per-test temporary directory and raises
 * Changed with the saved instance. It also checks that a fresh store over the same directory reads
 * the settings back, and that a truncated settings file yields default settings.
 */
using CyvaRex.Agent;

namespace CyvaRex.Tests.Agent;

public sealed class AgentSettingsStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, deleted recursively in Dispose, so a
    /// store never reads another test's settings file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("h6-agent-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Saved_settings_are_announced_and_read_back()
    {
        var store = new AgentSettingsStore(new AgentPaths(_dir));
        AgentSettings? announced = null;
        store.Changed += (_, s) => announced = s;
        var saved = new AgentSettings
        {
            AllowElevatedControl = true, UnattendedEnabled = true, UnattendedPasswordHash = "hash", UnattendedTechnicians = ["ana@example.com"],
        };

        store.Save(saved);

        Assert.Same(saved, announced);
        var read = new AgentSettingsStore(new AgentPaths(_dir)).Current;
        // The technician list is copied from the read value before comparing because record
        // equality compares a list by reference; the next assertion checks the list's contents.
        Assert.Equal(saved with { UnattendedTechnicians = read.UnattendedTechnicians }, read);
        Assert.Equal(["ana@example.com"], read.UnattendedTechnicians);
    }

    [Fact]
    public void A_broken_file_gives_the_defaults()
    {
        var paths = new AgentPaths(_dir);
        File.WriteAllText(paths.SettingsFile, "{ \"UnattendedEnabled\": tr");

        var current = new AgentSettingsStore(paths).Current;

        Assert.False(current.UnattendedEnabled);
        Assert.Null(current.UnattendedPasswordHash);
        Assert.Empty(current.UnattendedTechnicians);
    }
}
