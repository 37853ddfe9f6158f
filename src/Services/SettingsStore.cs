/*
 * Persists LauncherSettings as indented JSON in a fixed file under local app data.
 */
using System.IO;
using System.Text.Json;

namespace PriraFen.Services;

public sealed class SettingsStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranelor", "launcher-settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A missing, unreadable or invalid file, including a literal JSON null, yields default
    /// settings instead of throwing.
    /// </summary>
    public async Task<LauncherSettings> LoadAsync()
    {
        try
        {
            if (File.Exists(_path)) return JsonSerializer.Deserialize<LauncherSettings>(await File.ReadAllTextAsync(_path), JsonOptions) ?? new();
        }
        catch { }
        return new();
    }

    public async Task SaveAsync(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a .tmp file and then replacing the target keeps the old settings intact if
        // serialization or the write fails.
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temp, _path, true);
    }
}
