/*
 * Holds the launcher's saved state. It defaults to an install folder at
 * LocalApplicationData/Dranelor/game and 4096 MB of memory, with every sign-in field empty.
 */
using System.IO;

namespace PriraFen;

public sealed class LauncherSettings
{
    public string InstallDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranelor", "game");
    public int RamMb { get; set; } = 4096;
    public string Username { get; set; } = "";
    public string SavedPassword { get; set; } = "";
    public string UserId { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string ClientToken { get; set; } = "";
}
