namespace PriraFen.Tests;

// Points every folder that the launcher writes (LocalApplicationData, the user profile) at a temporary folder.
public sealed class LauncherEnvironment : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("prirafen-").FullName;

    public LauncherEnvironment()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
    }

    public void Dispose() => Directory.Delete(Root, true);
}

[CollectionDefinition("Launcher")]
public sealed class LauncherCollection : ICollectionFixture<LauncherEnvironment>;
