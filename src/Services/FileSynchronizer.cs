/*
 * Brings a local game install in line with a server manifest and installs a Java runtime.
 * SynchronizeAsync checks each listed file and downloads missing or bad ones through ApiClient,
 * four at a time, into .download files that are verified before replacing the target. It then
 * deletes unlisted files under mods, adds managed resource packs to options.txt, and writes the
 * version marker last. EnsureRuntimeAsync downloads, checks and extracts a runtime zip only when
 * its version marker differs. SafePath keeps every manifest path inside the install directory.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PriraFen.Services;

/// <summary>
/// Holds no state besides the ApiClient, whose connected endpoint all manifest and file URLs are
/// resolved against.
/// </summary>
public sealed class FileSynchronizer(ApiClient api)
{
    public async Task SynchronizeAsync(LauncherConfig config, LauncherSettings settings, bool forceVerify, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(settings.InstallDirectory);
        var manifest = await api.GetManifestAsync(config.ManifestUrl, cancellationToken);
        // The marker is rewritten only after a fully successful run. An interrupted run keeps the
        // old value, so the next run still sees a version change and checks hashes.
        var markerPath = SafePath(settings.InstallDirectory, config.Dir + "/.manifest-version");
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        var currentVersion = File.Exists(markerPath) ? await File.ReadAllTextAsync(markerPath, cancellationToken) : "";
        // Hashes are compared only when verification is forced or the stored version differs, as
        // on a first run with no marker. Otherwise a matching size alone counts as valid, so a
        // same-size edit passes.
        var verifyHashes = forceVerify || !string.Equals(currentVersion.Trim(), manifest.Version, StringComparison.Ordinal);
        // Starts as the total size of already valid files. The parallel loop then adds downloaded
        // bytes with Interlocked, so progress rises from the valid portion toward TotalBytes.
        var completed = 0L;
        var required = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = SafePath(settings.InstallDirectory, file.Path);
            var info = new FileInfo(destination);
            var valid = info.Exists && info.Length == file.Size;
            if (valid && verifyHashes)
            {
                valid = string.Equals(await Sha256Async(destination, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            if (valid)
            {
                completed += file.Size;
            }
            else
            {
                required.Add(file);
            }
            progress.Report(new ProgressInfo("Проверка файлов…", Percent(completed, manifest.TotalBytes), completed, manifest.TotalBytes));
        }

        // At most four files download at once. An exception in one stops the loop and surfaces
        // from ForEachAsync, so the marker below is not written.
        await Parallel.ForEachAsync(required, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken }, async (file, token) =>
        {
            var destination = SafePath(settings.InstallDirectory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Downloading beside the target means a partial file never sits at the real path. A
            // leftover from an aborted run is deleted first because CreateNew fails if the file
            // already exists.
            var temp = destination + ".download";
            if (File.Exists(temp)) File.Delete(temp);
            // Each segment is escaped separately so slashes stay separators. Resolve drops the
            // leading slash, making the URL relative to the connected endpoint.
            using var response = await api.DownloadAsync("/files/" + EscapePath(file.Path), token);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using (var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                var buffer = new byte[131072];
                var fileCompleted = 0L;
                var lastReported = 0L;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, token);
                    if (read == 0) break;
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    fileCompleted += read;
                    var downloaded = Interlocked.Add(ref completed, read);
                    // lastReported is per file, while downloaded is the shared total. A report
                    // goes out roughly every MiB of this file and once the expected size is
                    // reached. For example, a 3.5 MiB file reports near 1, 2 and 3 MiB and again
                    // at 3.5.
                    if (fileCompleted - lastReported >= 1024 * 1024 || fileCompleted >= file.Size)
                    {
                        lastReported = fileCompleted;
                        progress.Report(new ProgressInfo("Загрузка: " + Path.GetFileName(file.Path), Percent(downloaded, manifest.TotalBytes), downloaded, manifest.TotalBytes));
                    }
                }
            }
            var actualLength = new FileInfo(temp).Length;
            // Both length and SHA-256 must match the manifest. Otherwise the temp file is removed
            // and the whole synchronization fails.
            if (actualLength != file.Size || !string.Equals(await Sha256Async(temp, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                throw new InvalidDataException("Контрольная сумма не совпала: " + file.Path);
            }
            // Overwrite replaces an existing file that failed the size or hash check.
            File.Move(temp, destination, overwrite: true);
            var total = Interlocked.Read(ref completed);
            progress.Report(new ProgressInfo("Загружено: " + Path.GetFileName(file.Path), Percent(total, manifest.TotalBytes), total, manifest.TotalBytes));
        });

        // Удаляем только устаревшие моды. Другие файлы игры пользователь может
        // поддерживать сам, а сборка управляет подпапкой mods.
        var modsPrefix = config.Dir.TrimEnd('/') + "/mods/";
        // Full paths of the mods files the manifest lists, compared case-insensitively. They are
        // normalized by the same SafePath as modsRoot, so they match the paths enumerated below.
        // If the manifest lists no mods, every file under mods is removed.
        var expected = manifest.Files
            .Where(file => file.Path.StartsWith(modsPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(file => SafePath(settings.InstallDirectory, file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var modsRoot = SafePath(settings.InstallDirectory, config.Dir + "/mods");
        if (Directory.Exists(modsRoot))
        {
            // Searches subfolders too, so unlisted files nested inside mods are also deleted.
            foreach (var path in Directory.EnumerateFiles(modsRoot, "*", SearchOption.AllDirectories))
            {
                if (!expected.Contains(path)) File.Delete(path);
            }
        }

        // Runs after all downloads, so pack files exist before options.txt names them.
        await EnableManagedResourcePacksAsync(config, settings, manifest, cancellationToken);
        await File.WriteAllTextAsync(markerPath, manifest.Version, cancellationToken);
        progress.Report(new ProgressInfo("Файлы игры готовы", 100, manifest.TotalBytes, manifest.TotalBytes));
    }

    public async Task EnsureRuntimeAsync(LauncherConfig config, LauncherSettings settings, IProgress<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        var runtimeRoot = Path.Combine(settings.InstallDirectory, "runtime", "jre17");
        var javaExe = Path.Combine(runtimeRoot, "bin", "java.exe");
        var versionMarker = Path.Combine(runtimeRoot, ".version");
        // Skips all work only when java.exe exists and the trimmed marker equals the configured
        // version exactly.
        if (File.Exists(javaExe) && File.Exists(versionMarker) && (await File.ReadAllTextAsync(versionMarker, cancellationToken)).Trim() == config.Runtime.Version)
        {
            return;
        }

        var runtimeDir = Path.Combine(settings.InstallDirectory, "runtime");
        Directory.CreateDirectory(runtimeDir);
        // A fixed download name with FileMode.Create means a leftover from an aborted attempt is
        // simply overwritten.
        var zipPath = Path.Combine(runtimeDir, "jre17.download");
        progress.Report(new ProgressInfo("Загрузка Java 17…", 0, 0, 0));
        using (var response = await api.DownloadAsync(config.Runtime.Url, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
            await source.CopyToAsync(target, cancellationToken);
        }
        // An empty or whitespace hash in the config skips the check.
        if (!string.IsNullOrWhiteSpace(config.Runtime.Sha256) &&
            !string.Equals(await Sha256Async(zipPath, cancellationToken), config.Runtime.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Не совпала контрольная сумма Java Runtime.");
        }
        // A uniquely named stage folder keeps extraction away from the current runtime until the
        // new one is found.
        var stage = Path.Combine(runtimeDir, "jre17-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        progress.Report(new ProgressInfo("Установка Java 17…", 0, 0, 0));
        ZipFile.ExtractToDirectory(zipPath, stage);
        var stageJavaw = Directory.EnumerateFiles(stage, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidDataException("В архиве Java отсутствует javaw.exe.");
        // The runtime home is the parent of the bin folder that holds the first javaw.exe found.
        // For example, stage/jdk-17/bin/javaw.exe gives stage/jdk-17, so archives with a top-level
        // folder work.
        var home = Directory.GetParent(Directory.GetParent(stageJavaw)!.FullName)!.FullName;
        // The old runtime is removed only after the new one is located. The marker is written
        // after the move, so a crash in between forces a reinstall next time.
        if (Directory.Exists(runtimeRoot)) Directory.Delete(runtimeRoot, true);
        Directory.Move(home, runtimeRoot);
        await File.WriteAllTextAsync(versionMarker, config.Runtime.Version, cancellationToken);
        Directory.Delete(stage, true);
        File.Delete(zipPath);
    }

    /// <summary>
    /// Converts a forward-slash manifest path to a full native path and rejects anything that
    /// resolves outside root, such as "../x" or an absolute path. The trailing separator on root
    /// keeps a sibling like "install2" from passing a prefix check for "install".
    /// </summary>
    private static string SafePath(string root, string relative)
    {
        var native = relative.Replace('/', Path.DirectorySeparatorChar);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, native));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Манифест содержит недопустимый путь.");
        }
        return full;
    }

    /// <summary>
    /// For example, "mods/my mod.jar" becomes "mods/my%20mod.jar".
    /// </summary>
    private static string EscapePath(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    private static async Task EnableManagedResourcePacksAsync(LauncherConfig config, LauncherSettings settings, FileManifest manifest, CancellationToken cancellationToken)
    {
        var prefix = config.Dir.TrimEnd('/') + "/resourcepacks/";
        // Each managed pack is removed and then re-appended, so managed packs end up last in the
        // list, keeping the user's other entries before them. Their order is alphabetical, with
        // names containing Foliage after the rest. For example, ["vanilla","file/B.zip"] with
        // managed A.zip and B.zip becomes ["vanilla","file/A.zip","file/B.zip"].
        var managedPacks = manifest.Files
            .Where(file => file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            .Select(file => "file/" + Path.GetFileName(file.Path))
            .OrderBy(name => name.Contains("Foliage", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (managedPacks.Length == 0) return;

        var optionsPath = SafePath(settings.InstallDirectory, config.Dir + "/options.txt");
        var lines = File.Exists(optionsPath) ? (await File.ReadAllLinesAsync(optionsPath, cancellationToken)).ToList() : [];
        // Only the first resourcePacks line is read. A value that is not a JSON string array is
        // replaced, and its previous entries are dropped.
        var index = lines.FindIndex(line => line.StartsWith("resourcePacks:", StringComparison.Ordinal));
        var packs = new List<string>();
        if (index >= 0)
        {
            try
            {
                packs = System.Text.Json.JsonSerializer.Deserialize<List<string>>(lines[index]["resourcePacks:".Length..]) ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                packs = [];
            }
        }

        foreach (var pack in managedPacks)
        {
            packs.RemoveAll(item => string.Equals(item, pack, StringComparison.OrdinalIgnoreCase));
            packs.Add(pack);
        }
        var serialized = "resourcePacks:" + System.Text.Json.JsonSerializer.Serialize(packs);
        if (index >= 0) lines[index] = serialized; else lines.Add(serialized);
        Directory.CreateDirectory(Path.GetDirectoryName(optionsPath)!);
        await File.WriteAllLinesAsync(optionsPath, lines, cancellationToken);
    }

    /// <summary>
    /// A zero total gives 0, and results clamp to 0–100. For example, 512 of 2048 bytes gives 25.
    /// </summary>
    private static double Percent(long value, long total) => total > 0
        ? Math.Clamp(value * 100.0 / total, 0, 100)
        : 0;

    private static async Task<string> Sha256Async(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex; callers compare it with manifest hashes case-insensitively anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
