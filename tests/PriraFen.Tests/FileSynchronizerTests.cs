/*
 * Tests FileSynchronizer on fresh install folders from the fixture. The first test runs a full
 * sync, which must match the server manifest, delete a stray mod and merge the server's resource
 * packs into options.txt. It then runs a verifying sync, which must repair a corrupted file of the
 * same size. The second test covers the runtime install: its hash check, and leaving an existing
 * install alone.
 */
using System.Security.Cryptography;
using PriraFen.Services;

namespace PriraFen.Tests;

[Collection("Launcher")]
public sealed class FileSynchronizerTests(LauncherEnvironment environment)
{
    /// <summary>
    /// This Progress has no handler, so every report is discarded.
    /// </summary>
    private readonly Progress<ProgressInfo> _progress = new();

    [Fact]
    public async Task SynchronizesTheGameFilesModsAndResourcePacks()
    {
        using var api = new ApiClient();
        var config = await environment.GetConfigAsync(api);
        var settings = environment.NewSettings();
        var files = new FileSynchronizer(api);
        var game = Path.Combine(settings.InstallDirectory, "DranelorCity");
        // stray.jar is not in the manifest, so the sync is expected to delete it from mods.
        var stray = Path.Combine(Directory.CreateDirectory(Path.Combine(game, "mods")).FullName, "stray.jar");
        File.WriteAllText(stray, "old mod");
        var options = Path.Combine(game, "options.txt");
        // The user's pack order is ["vanilla","file/Foliage-Pack.zip","file/User.zip"]. The
        // expected result keeps vanilla and User.zip, then appends the server's Dranelor-Textures
        // and Foliage-Pack in that order, which moves Foliage-Pack from second to last. The lang
        // line stays as it is.
        File.WriteAllLines(options, ["lang:ru_ru", """resourcePacks:["vanilla","file/Foliage-Pack.zip","file/User.zip"]"""]);

        await files.SynchronizeAsync(config, settings, false, _progress, default);

        foreach (var file in (await api.GetManifestAsync(config.ManifestUrl)).Files)
        {
            var path = Path.Combine(settings.InstallDirectory, file.Path);
            Assert.Equal((file.Size, file.Sha256), (new FileInfo(path).Length, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))));
        }
        Assert.False(File.Exists(stray));
        Assert.Equal(["lang:ru_ru", """resourcePacks:["vanilla","file/User.zip","file/Dranelor-Textures.zip","file/Foliage-Pack.zip"]"""], File.ReadAllLines(options));

        var core = Path.Combine(game, "libraries", "dranelor-core.jar");
        var original = File.ReadAllBytes(core);
        // The file is overwritten with zeros of the same length, so only a hash comparison can
        // notice it. The second sync passes verify=true and must restore the original bytes.
        File.WriteAllBytes(core, new byte[original.Length]);
        await files.SynchronizeAsync(config, settings, true, _progress, default);
        Assert.Equal(original, File.ReadAllBytes(core));
    }

    [Fact]
    public async Task InstallsJavaOnceAndChecksItsHash()
    {
        using var api = new ApiClient();
        var config = await environment.GetConfigAsync(api);
        var settings = environment.NewSettings();
        var files = new FileSynchronizer(api);
        // A hash that does not match the runtime archive must make the install fail with
        // InvalidDataException.
        config.Runtime.Sha256 = "00";
        await Assert.ThrowsAsync<InvalidDataException>(() => files.EnsureRuntimeAsync(config, settings, _progress, default));

        config.Runtime.Sha256 = "";
        await files.EnsureRuntimeAsync(config, settings, _progress, default);
        var home = Path.Combine(settings.InstallDirectory, "runtime", "jre17");
        Assert.Equal("17", File.ReadAllText(Path.Combine(home, ".version")));
        Assert.True(File.Exists(Path.Combine(home, "bin", "javaw.exe")));
        // A file added to the installed runtime survives a second call, which shows that an
        // existing jre17 install at version 17 is kept rather than unpacked again.
        var kept = Path.Combine(home, "kept");
        File.WriteAllText(kept, "");
        await files.EnsureRuntimeAsync(config, settings, _progress, default);
        Assert.True(File.Exists(kept));
    }
}
