/*
 * Checks that LauncherUpdater applies an offer only when its version is newer and its download
 * matches the given hash. A rejected download must leave nothing behind in the updates folder.
 */
using PriraFen.Services;

namespace PriraFen.Tests;

[Collection("Launcher")]
public sealed class LauncherUpdaterTests(LauncherEnvironment environment)
{
    [Fact]
    public async Task UpdatesOnlyToAVerifiedNewerLauncher()
    {
        using var api = new ApiClient();
        var updater = new LauncherUpdater(api);
        var progress = new Progress<ProgressInfo>();
        // With no launcher folder in Data, no update is offered.
        Assert.False(await updater.ApplyIfAvailableAsync(progress));

        var launcher = Directory.CreateDirectory(Path.Combine(environment.Data, "launcher")).FullName;
        File.WriteAllText(Path.Combine(launcher, "PriraFen.exe"), "a newer launcher");
        var update = Path.Combine(launcher, "launcher.json");
        const string Offer = """{"version":"{0}","url":"/files/launcher/PriraFen.exe","sha256":"00","prestarterUrl":"/files/launcher/PriraFen.exe","prestarterSha256":"00"}""";
        // An offer of version 1.0.0 is expected to be declined.
        File.WriteAllText(update, Offer.Replace("{0}", "1.0.0"));
        Assert.False(await updater.ApplyIfAvailableAsync(progress));

        File.WriteAllText(update, Offer.Replace("{0}", "99.0.0"));
        // Version 99.0.0 is accepted as newer, but the hash "00" does not match the download, so
        // the updater must throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyIfAvailableAsync(progress));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(environment.Root, "local", "Dranelor", "updates")));
        // Removes the offer, because the Data copy is shared with every other test in the
        // collection.
        Directory.Delete(launcher, true);
    }
}
