/*
 * Checks JsonSettingsStore against a temporary application folder. Loading returns defaults
 * without creating a file when none exists, and saved values load back unchanged. A save leaves no
 * ".tmp" file behind, and a file holding JSON null is rejected.
 */
using TordaVel.Core.Configuration;
using TordaVel.Persistence;

namespace TordaVel.Tests.Persistence;

public sealed class SettingsStoreTests
{
    [Fact]
    public async Task SettingsAreSavedAndLoadedAndAMissingFileGivesDefaults()
    {
        using var host = new PersistenceTestHost();
        var store = new JsonSettingsStore(host.Paths);
        Assert.Equal(new AppSettings().Theme, (await store.LoadAsync()).Theme);
        // Loading defaults must not write a settings file as a side effect.
        Assert.False(File.Exists(host.Paths.SettingsPath));

        await store.SaveAsync(new AppSettings { Theme = "Light", AutoSaveInterval = TimeSpan.FromMinutes(2), EstimateMarkupRate = 0.2m });

        var loaded = await store.LoadAsync();
        Assert.Equal(("Light", TimeSpan.FromMinutes(2), 0.2m), (loaded.Theme, loaded.AutoSaveInterval, loaded.EstimateMarkupRate));
        // The save must leave no ".tmp" file next to the settings file.
        Assert.False(File.Exists(host.Paths.SettingsPath + ".tmp"));
    }

    [Fact]
    public async Task SettingsFileHoldingNullIsRejected()
    {
        using var host = new PersistenceTestHost();
        // "null" is valid JSON but holds no settings object; the load must throw
        // InvalidDataException rather than return null or defaults.
        await File.WriteAllTextAsync(host.Paths.SettingsPath, "null");

        await Assert.ThrowsAsync<InvalidDataException>(() => new JsonSettingsStore(host.Paths).LoadAsync());
    }
}
