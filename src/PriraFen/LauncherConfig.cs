/*
 * Holds the launcher's settings in a top-level class that nests a module section and a runtime
 * section. Every property has a default. Arrays and dictionaries start empty rather than null, and
 * both nested sections are created on construction, so a new instance can be read without null
 * checks.
 */
namespace PriraFen;

public sealed class LauncherConfig
{
    public string Title { get; set; } = "Dranelor City";
    public string Version { get; set; } = "1.20.1";
    public string ForgeVersion { get; set; } = "47.4.10";
    public string Dir { get; set; } = "DranelorCity";
    public string AssetIndex { get; set; } = "1.20.1";
    public string MainClass { get; set; } = "cpw.mods.bootstraplauncher.BootstrapLauncher";
    /// <summary>
    /// Begins with a slash, so it holds a path rather than a full address, unlike
    /// YggdrasilPublicUrl, which includes scheme, host and port.
    /// </summary>
    public string ManifestUrl { get; set; } = "/files/manifest.json";
    public string YggdrasilUrl { get; set; } = "/api/yggdrasil/";
    public string YggdrasilPublicUrl { get; set; } = "https://auth.gamehost.example:17549/api/yggdrasil/";
    public string AuthlibInjectorPath { get; set; } = "tools/authlib-injector.jar";
    public string ServerAddress { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 25565;
    public string[] JvmArgs { get; set; } = [];
    public string[] ClassPath { get; set; } = [];
    public string[] ClientArgs { get; set; } = [];
    public ModuleConfiguration ModuleConf { get; set; } = new();
    public RuntimeConfiguration Runtime { get; set; } = new();
}

public sealed class ModuleConfiguration
{
    public string[] ModulePath { get; set; } = [];
    public string[] Modules { get; set; } = [];
    /// <summary>
    /// Keys are unique within each dictionary, so every key maps to exactly one value.
    /// </summary>
    public Dictionary<string, string> Exports { get; set; } = new();
    public Dictionary<string, string> Opens { get; set; } = new();
    public Dictionary<string, string> Reads { get; set; } = new();
}

public sealed class RuntimeConfiguration
{
    public string Version { get; set; } = "17";
    public string Url { get; set; } = "/files/runtime/jre17-win-x64.zip";
    public string Sha256 { get; set; } = "";
}
