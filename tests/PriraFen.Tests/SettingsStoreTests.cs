/*
 * Checks that SettingsStore returns defaults when nothing has been saved, and that it round-trips
 * every field through launcher-settings.json in the redirected local data folder.
 */
using PriraFen.Services;

namespace PriraFen.Tests;

[Collection("Launcher")]
public sealed class SettingsStoreTests(LauncherEnvironment environment)
{
    [Fact]
    public async Task LoadsDefaultsThenWhatWasSaved()
    {
        var store = new SettingsStore();
        var defaults = await store.LoadAsync();
        Assert.Equal(4096, defaults.RamMb);
        Assert.Equal(Path.Combine(environment.Root, "local", "Dranelor", "game"), defaults.InstallDirectory);

        await store.SaveAsync(new LauncherSettings { InstallDirectory = "D:/Games", RamMb = 6144, Username = "Steve", SavedPassword = "c2VjcmV0", UserId = "id", AccessToken = "a", ClientToken = "c" });
        // A new store instance is used, so the values must come from the file rather than from
        // memory.
        var loaded = await new SettingsStore().LoadAsync();
        Assert.Equal(("D:/Games", 6144, "Steve", "c2VjcmV0", "id", "a", "c"), (loaded.InstallDirectory, loaded.RamMb, loaded.Username, loaded.SavedPassword, loaded.UserId, loaded.AccessToken, loaded.ClientToken));
        Assert.True(File.Exists(Path.Combine(environment.Root, "local", "Dranelor", "launcher-settings.json")));
    }
}
