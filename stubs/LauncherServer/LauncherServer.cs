// Stand-in for the Dranelor launcher server (the maker's sign-in and file server), which cannot be had here.
// It serves sign-in, the server list, launch configurations, authlib-injector metadata, the game files,
// the Java runtime and launcher updates from a data folder: its own data/, or the one given by --data DIR.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherServer;

public static class LauncherServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
        var files = Path.Combine(data, "files");
        var tokens = new ConcurrentDictionary<string, JsonNode>();

        JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip })!;
        bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() is var header
            && header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header["Bearer ".Length..]);
        IResult Serve(string root, string path) => File.Exists(Path.Combine(root, path)) ? Results.File(Path.Combine(root, path)) : Results.NotFound();

        app.MapGet("/health", () => Results.Ok());
        app.MapPost("/api/v1/auth/login", (LoginRequest request) =>
        {
            var user = Read("users.json").AsArray().FirstOrDefault(user =>
                (string?)user!["username"] == request.Username && (string?)user["password"] == request.Password);
            if (user is null) return Results.Json(new { errorMessage = "Пользователь не найден или пароль неверен." }, statusCode: 401);
            var accessToken = Guid.NewGuid().ToString("N");
            tokens[accessToken] = user;
            return Results.Json(new
            {
                accessToken,
                clientToken = request.ClientToken ?? Guid.NewGuid().ToString("N"),
                selectedProfile = new { id = (string?)user["id"], name = (string?)user["name"] }
            });
        });
        app.MapGet("/api/v1/auth/me", (HttpRequest request) => Authorized(request) ? Results.Ok() : Results.Unauthorized());
        app.MapGet("/api/v1/servers", (HttpRequest request) => Authorized(request) ? Results.Json(Read("servers.json")) : Results.Unauthorized());
        app.MapGet("/api/v1/config", (HttpRequest request, string serverId) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var known = Read("servers.json").AsArray().Any(server => (string?)server!["id"] == serverId);
            return known
                ? Results.Json(Read(Path.Combine("configs", serverId + ".json")))
                : Results.Json(new { message = $"Сервер «{serverId}» не найден." }, statusCode: 404);
        });
        app.MapGet("/api/yggdrasil/", () => Results.Json(new { meta = new { serverName = "Dranelor City" }, skinDomains = Array.Empty<string>() }));

        app.MapGet("/files/manifest.json", () =>
        {
            var entries = Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(path => new
            {
                path = Path.GetRelativePath(files, path).Replace('\\', '/'),
                size = new FileInfo(path).Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))
            }).ToList();
            var version = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', entries.Select(entry => entry.path + ' ' + entry.sha256)))));
            return Results.Json(new { version = version[..16], files = entries, totalBytes = entries.Sum(entry => entry.size) });
        });
        app.MapGet("/files/runtime/jre17-win-x64.zip", () =>
        {
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(data, "runtime"), zip);
            zip.Position = 0;
            return Results.File(zip, "application/zip");
        });
        app.MapGet("/files/launcher/{**path}", (string path) => Serve(Path.Combine(data, "launcher"), path));
        app.MapGet("/files/{**path}", (string path) => Serve(files, path));
        return app;
    }

    private sealed record LoginRequest(string Username, string Password, string? ClientToken);
}
