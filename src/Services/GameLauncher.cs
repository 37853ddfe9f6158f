/*
 * Builds and starts the game's Java process from the launcher config and user settings, and
 * prepares the files the game reads first. Start checks that the bundled Java runtime and the
 * authorization agent exist, seeds servers.dat, and empties the skin cache. It then adds JVM
 * options, module and class path flags, the main class and the client arguments, in that order.
 * Output is collected in the background into a per-launch log whose path is kept in LastLogPath.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PriraFen.Services;

public sealed class GameLauncher
{
    /// <summary>
    /// Path of the log for the latest Start call. It is set before the process launches, so it
    /// points at the header file even when Process.Start throws.
    /// </summary>
    public string LastLogPath { get; private set; } = "";

    /// <summary>
    /// Returns the started process without waiting for it. Throws FileNotFoundException when
    /// java.exe or the agent is missing, and InvalidOperationException when no process is created.
    /// </summary>
    public Process Start(LauncherConfig config, LauncherSettings settings, string yggdrasilMetadata, Uri apiBaseUri)
    {
        var root = Path.GetFullPath(settings.InstallDirectory);
        var gameDir = Path.Combine(root, config.Dir);
        var javaPath = Path.Combine(root, "runtime", "jre17", "bin", "java.exe");
        var agentPath = Path.Combine(root, config.AuthlibInjectorPath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(javaPath)) throw new FileNotFoundException("Java Runtime не установлена.", javaPath);
        if (!File.Exists(agentPath)) throw new FileNotFoundException("Не найден модуль авторизации.", agentPath);
        EnsureInitialServerList(gameDir, config);
        ClearSkinCache(root);

        var logDir = Path.Combine(root, "logs");
        Directory.CreateDirectory(logDir);
        var info = new ProcessStartInfo(javaPath) { WorkingDirectory = gameDir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The JVM gets a temporary directory under the user profile through TEMP, TMP and TMPDIR,
        // and the directory is created if it is absent.
        var tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DranelorTmp");
        Directory.CreateDirectory(tempDir);
        info.Environment["TEMP"] = tempDir;
        info.Environment["TMP"] = tempDir;
        info.Environment["TMPDIR"] = tempDir;
        Add(info, "-Xms1024M");
        Add(info, $"-Xmx{settings.RamMb}M");
        Add(info, "-Dfile.encoding=UTF-8");
        Add(info, "-Djava.library.path=" + Path.Combine(gameDir, "natives", "mustdie", "x86-64"));
        Add(info, "-Dorg.lwjgl.librarypath=" + Path.Combine(gameDir, "natives", "mustdie", "x86-64"));
        Add(info, "-Dio.netty.native.workdir=" + Path.Combine(gameDir, "natives", "mustdie", "x86-64"));
        // Only for one specific API host, a hosts file is rewritten on every launch and passed
        // through jdk.net.hosts.file, so the JVM resolves the auth host name to that address
        // without the system resolver.
        if (apiBaseUri.Host == "192.168.0.194")
        {
            var hostsFile = Path.Combine(root, "runtime", "dranelor.hosts");
            File.WriteAllLines(hostsFile, [
                "127.0.0.1 localhost",
                "::1 localhost",
                "192.168.0.194 game-auth.example"]);
            Add(info, "-Djdk.net.hosts.file=" + hostsFile);
        }
        Add(info, $"-javaagent:{agentPath}={config.YggdrasilPublicUrl}");
        // The Yggdrasil metadata is base64-encoded from its UTF-8 bytes, so JSON quotes and spaces
        // survive as a single argument.
        Add(info, "-Dauthlibinjector.yggdrasil.prefetched=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(yggdrasilMetadata)));

        // Each config JVM argument has ${version_name} replaced by config.Version. The
        // -DignoreList entry is passed through here as well as being read below.
        foreach (var arg in config.JvmArgs) Add(info, arg.Replace("${version_name}", config.Version, StringComparison.Ordinal));
        if (config.ModuleConf.ModulePath.Length > 0)
        {
            Add(info, "--module-path");
            Add(info, string.Join(Path.PathSeparator, config.ModuleConf.ModulePath.Select(p => Path.Combine(gameDir, NativePath(p)))));
        }
        // With no modules listed, a single --add-modules ALL-MODULE-PATH pair is added; otherwise
        // one pair is added per module.
        foreach (var module in config.ModuleConf.Modules is { Length: > 0 } modules ? modules : ["ALL-MODULE-PATH"])
        {
            Add(info, "--add-modules");
            Add(info, module);
        }
        if (config.ModuleConf.ModulePath.Length > 0)
        {
            foreach (var pair in config.ModuleConf.Exports) { Add(info, "--add-exports"); Add(info, $"{pair.Key}={pair.Value}"); }
            foreach (var pair in config.ModuleConf.Opens) { Add(info, "--add-opens"); Add(info, $"{pair.Key}={pair.Value}"); }
            foreach (var pair in config.ModuleConf.Reads) { Add(info, "--add-reads"); Add(info, $"{pair.Key}={pair.Value}"); }
        }
        Add(info, "-cp");
        // Class path entries are dropped when their file name contains any ignoreList token,
        // ignoring case. With -DignoreList=a.jar, b and entries x/b-1.jar and x/c.jar, only
        // x/c.jar remains. Without that argument nothing is filtered.
        var ignoreList = config.JvmArgs.FirstOrDefault(a => a.StartsWith("-DignoreList=", StringComparison.Ordinal))?["-DignoreList=".Length..]
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
        var classPath = string.Join(Path.PathSeparator, config.ClassPath
            .Where(p => !ignoreList.Any(token => Path.GetFileName(p).Contains(token, StringComparison.OrdinalIgnoreCase)))
            .Select(p => Path.Combine(gameDir, NativePath(p))));
        Add(info, classPath);
        Add(info, config.MainClass);
        foreach (var arg in config.ClientArgs) Add(info, arg);
        Add(info, "--username"); Add(info, settings.Username);
        Add(info, "--version"); Add(info, $"{config.Version}-forge-{config.ForgeVersion}");
        Add(info, "--gameDir"); Add(info, gameDir);
        Add(info, "--assetsDir"); Add(info, Path.Combine(root, "assets"));
        Add(info, "--assetIndex"); Add(info, config.AssetIndex);
        Add(info, "--uuid"); Add(info, settings.UserId.Replace("-", "", StringComparison.Ordinal));
        Add(info, "--accessToken"); Add(info, settings.AccessToken);
        Add(info, "--clientId"); Add(info, settings.ClientToken);
        Add(info, "--xuid"); Add(info, "0");
        Add(info, "--userType"); Add(info, "mojang");
        Add(info, "--versionType"); Add(info, "Dranelor");
        Add(info, "--userProperties"); Add(info, "{}");
        Add(info, "--quickPlayMultiplayer"); Add(info, $"{config.ServerAddress}:{config.ServerPort}");

        // The name follows config.Dir lowercased, then a yyyyMMdd-HHmmss stamp, then -process.log.
        // Two launches in the same second share one name, so the second header overwrites the
        // first log.
        var logPath = Path.Combine(logDir, $"{config.Dir.ToLowerInvariant()}-{DateTime.Now:yyyyMMdd-HHmmss}-process.log");
        LastLogPath = logPath;
        File.WriteAllText(logPath, $"Java: {javaPath}{Environment.NewLine}Working directory: {gameDir}{Environment.NewLine}Temporary directory: {tempDir}{Environment.NewLine}Started: {DateTimeOffset.Now:O}{Environment.NewLine}{Environment.NewLine}");
        var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить Java.");
        // Both redirected streams are read concurrently to the end, so neither pipe fills and
        // stalls the game. The exit code and output are appended after both streams close. The
        // task is not awaited.
        _ = Task.Run(async () =>
        {
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdout, stderr);
            await File.AppendAllTextAsync(logPath, $"Exit code: {process.ExitCode}{Environment.NewLine}[{DateTimeOffset.Now:O}] stdout:{Environment.NewLine}{stdout.Result}{Environment.NewLine}stderr:{Environment.NewLine}{stderr.Result}");
        });
        return process;
    }

    /// <summary>
    /// Recursively deletes every file under assets/skins and leaves the folders, but only when that
    /// resolved path lies inside assets and exists. Locked or denied files are skipped so the
    /// launch continues.
    /// </summary>
    private static void ClearSkinCache(string root)
    {
        var assets = Path.GetFullPath(Path.Combine(root, "assets"));
        var skins = Path.GetFullPath(Path.Combine(assets, "skins"));
        var trustedPrefix = assets + Path.DirectorySeparatorChar;
        if (!skins.StartsWith(trustedPrefix, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(skins)) return;
        foreach (var file in Directory.EnumerateFiles(skins, "*", SearchOption.AllDirectories))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Writes servers.dat only when it is absent or zero bytes, so an existing list is kept.
    /// Writing under a temporary name and then moving it keeps a partial file from ever becoming
    /// servers.dat.
    /// </summary>
    private static void EnsureInitialServerList(string gameDir, LauncherConfig config)
    {
        Directory.CreateDirectory(gameDir);
        var path = Path.Combine(gameDir, "servers.dat");
        if (File.Exists(path) && new FileInfo(path).Length > 0) return;
        var temporaryPath = path + ".dranelor-new";
        using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Layout: an unnamed root compound, then a list named servers of compounds with a
            // count of 1, holding hidden=0, ip as address:port and name. The first end byte closes
            // the entry and the second closes the root.
            WriteByte(stream, 10);
            WriteNbtString(stream, "");
            WriteByte(stream, 9);
            WriteNbtString(stream, "servers");
            WriteByte(stream, 10);
            WriteInt32(stream, 1);
            WriteByteTag(stream, "hidden", 0);
            WriteStringTag(stream, "ip", $"{config.ServerAddress}:{config.ServerPort}");
            WriteStringTag(stream, "name", config.Title);
            WriteByte(stream, 0);
            WriteByte(stream, 0);
        }
        File.Move(temporaryPath, path, true);
    }

    private static void WriteByteTag(Stream stream, string name, byte value) { WriteByte(stream, 1); WriteNbtString(stream, name); WriteByte(stream, value); }
    private static void WriteStringTag(Stream stream, string name, string value) { WriteByte(stream, 8); WriteNbtString(stream, name); WriteNbtString(stream, value); }

    /// <summary>
    /// Writes a big-endian unsigned 16-bit byte count followed by the UTF-8 bytes, so "servers"
    /// becomes 00 07 plus seven bytes. Strings over 65535 bytes throw InvalidDataException.
    /// </summary>
    private static void WriteNbtString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > ushort.MaxValue) throw new InvalidDataException("NBT-строка слишком длинная.");
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length);
        stream.Write(length);
        stream.Write(bytes);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteByte(Stream stream, byte value) => stream.WriteByte(value);
    private static void Add(ProcessStartInfo info, string argument) => info.ArgumentList.Add(argument);
    private static string NativePath(string path) => path.Replace('/', Path.DirectorySeparatorChar);
}
