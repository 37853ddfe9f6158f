using PriraFen.Services;

namespace PriraFen.Tests;

[Collection("Launcher")]
public sealed class GameLauncherTests(LauncherEnvironment environment)
{
    [Fact]
    public async Task StartsJavaWithTheGamesArguments()
    {
        using var api = new ApiClient();
        var config = await environment.GetConfigAsync(api);
        var settings = environment.NewSettings();
        var launcher = new GameLauncher();
        // Start throws FileNotFoundException before the runtime is installed.
        Assert.Throws<FileNotFoundException>(() => launcher.Start(config, settings, "{}", api.BaseUri));

        var files = new FileSynchronizer(api);
        await files.EnsureRuntimeAsync(config, settings, new Progress<ProgressInfo>(), default);
        await files.SynchronizeAsync(config, settings, false, new Progress<ProgressInfo>(), default);
        using var process = launcher.Start(config, settings, await api.GetYggdrasilMetadataAsync(config), api.BaseUri);
        await process.WaitForExitAsync();
        var log = "";
        // Polls the log up to 100 times at 50 ms intervals, about 5 seconds in all, because the
        // exit line may not be in the log yet when WaitForExitAsync returns.
        for (var i = 0; i < 100 && !log.Contains("Exit code: 0"); i++)
        {
            await Task.Delay(50);
            log = File.ReadAllText(launcher.LastLogPath);
        }

        var game = Path.Combine(settings.InstallDirectory, "DranelorCity");
        // The log holds one argument per line. RamMb 3072 from NewSettings becomes -Xmx3072M.
        Assert.Contains("\n-Xmx3072M\n", log);
        Assert.Contains("\n--username\nSteve\n", log);
        Assert.Contains($"\n-cp\n{Path.Combine(game, "libraries", "dranelor-core.jar")}\n", log);
        Assert.Contains("\n--quickPlayMultiplayer\n127.0.0.1:25565\n", log);
        // Starting the game is also expected to write servers.dat in the game folder.
        Assert.True(File.Exists(Path.Combine(game, "servers.dat")));
    }
}
