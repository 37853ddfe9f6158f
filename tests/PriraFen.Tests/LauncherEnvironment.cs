/*
 * InitializeAsync runs once for the Launcher collection before its first test, and DisposeAsync
 * stops the server and deletes the whole root afterwards. Every test class in the collection
 * shares this server and its Data copy, so a test that edits Data changes what later tests are
 * served unless it undoes the edit.
 */
using Microsoft.AspNetCore.Builder;
using PriraFen.Services;

namespace PriraFen.Tests;

// Starts the launcher server stand-in on a free loopback port over a temporary copy of its data, points
// the launcher at it, and keeps every folder the launcher writes (LocalApplicationData, the user profile,
// the install folders) in a temporary folder.
public sealed class LauncherEnvironment : IAsyncLifetime
{
    private WebApplication? _server;

    public string Root { get; } = Directory.CreateTempSubdirectory("prirafen-").FullName;

    public string Data => Path.Combine(Root, "data");

    public async Task InitializeAsync()
    {
        // On non-Windows systems, .NET resolves the user profile from HOME and
        // LocalApplicationData from XDG_DATA_HOME. This is why the settings tests expect their
        // defaults under Root/local.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        var source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "stubs", "LauncherServer", "data"))) source = Path.GetDirectoryName(source)!;
        source = Path.Combine(source, "stubs", "LauncherServer", "data");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Data, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Port 0 lets the system pick a free port. --data makes the server read the copy, so tests
        // can change it without touching the source folder.
        _server = LauncherServer.LauncherServer.Create(["--urls", "http://127.0.0.1:0", "--data", Data, "--Logging:LogLevel:Default", "Warning"]);
        await _server.StartAsync();
        // The URL is read after StartAsync, when it holds the port that was actually bound.
        Environment.SetEnvironmentVariable("DRANELOR_API_URL", _server.Urls.Single());
    }

    /// <summary>
    /// Each call gets its own install folder under Root/installs, so tests never share game or
    /// runtime files.
    /// </summary>
    public LauncherSettings NewSettings() => new()
    {
        InstallDirectory = Path.Combine(Root, "installs", Guid.NewGuid().ToString("N")),
        RamMb = 3072,
        Username = "Steve",
        UserId = "5c1f3a6e-8b2d-4f7a-9e41-2d6b0c9a7f13",
        AccessToken = "token",
        ClientToken = "client"
    };

    /// <summary>
    /// Logs in again on each call, so the config is fetched with a token the server has actually
    /// issued.
    /// </summary>
    public async Task<LauncherConfig> GetConfigAsync(ApiClient api) =>
        await api.GetConfigAsync((await api.LoginAsync("steve", "dranelor", "client")).AccessToken, "dranelor");

    public async Task DisposeAsync()
    {
        await _server!.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("Launcher")]
public sealed class LauncherCollection : ICollectionFixture<LauncherEnvironment>;
