/*
 * Checks the server for a newer launcher build. When one exists, it downloads the new executable
 * and a prestarter and checks each against its SHA-256. It then starts the prestarter with the
 * staged path, this executable's path, this process id and the expected hash, and returns true
 * only after that start.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace PriraFen.Services;

public sealed class LauncherUpdater(ApiClient api)
{
    /// <summary>
    /// Failures while fetching or parsing the manifest return false, meaning no update. Download,
    /// hash or start failures after the version comparison propagate to the caller.
    /// </summary>
    public async Task<bool> ApplyIfAvailableAsync(IProgress<ProgressInfo> progress, CancellationToken token = default)
    {
        LauncherUpdate? update;
        try
        {
            using var response = await api.DownloadAsync("/files/launcher/launcher.json", token);
            if (!response.IsSuccessStatusCode) return false;
            update = await response.Content.ReadFromJsonAsync<LauncherUpdate>(token);
        }
        catch { return false; }
        if (update is null || !Version.TryParse(update.Version, out var server)) return false;
        // Both sides compare as Version objects, with the local version cut to three parts. Server
        // 1.2.10 beats local 1.2.9, while an equal or older server version returns false.
        var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        if (!Version.TryParse(current, out var local) || server <= local) return false;

        var currentExe = Environment.ProcessPath ?? throw new InvalidOperationException("Не удалось определить путь лаунчера.");
        var updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranelor", "updates");
        Directory.CreateDirectory(updateDir);
        var staged = Path.Combine(updateDir, $"PriraFen-{server}.exe");
        var prestarter = Path.Combine(updateDir, $"DranelorPrestarter-{server}.exe");
        progress.Report(new ProgressInfo($"Обновление лаунчера до {server}…", 0, 0, 0));
        await DownloadAndVerifyAsync(update.Url, staged, update.Sha256, token);
        await DownloadAndVerifyAsync(update.PrestarterUrl, prestarter, update.PrestarterSha256, token);
        Process.Start(new ProcessStartInfo(prestarter)
        {
            UseShellExecute = false,
            ArgumentList = { "--staged", staged, "--target", currentExe, "--pid", Environment.ProcessId.ToString(), "--sha256", update.Sha256 }
        });
        return true;
    }

    /// <summary>
    /// Streams the download into destination.download, hashes the finished file and compares the
    /// hex with the expected value, ignoring case. On a mismatch the file is deleted and
    /// InvalidDataException is thrown; otherwise it replaces any file at destination.
    /// </summary>
    private async Task DownloadAndVerifyAsync(string url, string destination, string expectedSha256, CancellationToken token)
    {
        var temporary = destination + ".download";
        using var response = await api.DownloadAsync(url, token);
        response.EnsureSuccessStatusCode();
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 128, true))
            await source.CopyToAsync(target, token);
        string actual;
        await using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temporary);
            throw new InvalidDataException("Не совпала контрольная сумма обновления лаунчера.");
        }
        File.Move(temporary, destination, true);
    }
}
