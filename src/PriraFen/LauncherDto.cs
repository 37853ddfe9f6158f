/*
 * Defines the plain data shapes the launcher passes around: a file manifest with per-file entries,
 * update details, authentication request and response, server catalog entries and progress
 * reports. Manifest types are mutable classes with non-null defaults; the rest are positional
 * records.
 */
using System.Collections.Generic;

namespace PriraFen;

public sealed class FileManifest
{
    public string Version { get; set; } = "";

    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>
    /// Set separately and never computed here from the Size values in Files.
    /// </summary>
    public long TotalBytes { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";

    public long Size { get; set; }

    public string Sha256 { get; set; } = "";
}

public sealed record LauncherUpdate(
    string Version,
    string Url,
    string Sha256,
    string PrestarterUrl,
    string PrestarterSha256);

/// <summary>
/// ClientToken may be omitted and then defaults to null.
/// </summary>
public sealed record AuthRequest(
    string Username,
    string Password,
    string? ClientToken = null);

public sealed record AuthResponse(
    string AccessToken,
    string ClientToken,
    UserProfile SelectedProfile);

public sealed record UserProfile(string Id, string Name);

public sealed record ServerCatalogEntry(
    string Id,
    string Name,
    string Description,
    string? Version,
    string? Loader,
    bool Online);

public sealed record ProgressInfo(
    string Message,
    double Percent,
    long CompletedBytes,
    long TotalBytes);
