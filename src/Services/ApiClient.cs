/*
 * Wraps one HttpClient for the launcher backend. ConnectAsync probes each candidate endpoint's
 * health route in order and keeps the first that answers. The backend calls run
 * EnsureConnectedAsync first, so that probe happens lazily on first use. Authenticated calls send
 * the token as a Bearer header. Failed responses become InvalidOperationException, with a message
 * taken from the JSON body by ReadErrorAsync. Relative manifest and file URLs are resolved against
 * the chosen base.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace PriraFen.Services;

/// <summary>
/// Callers must Dispose this. Once a probe succeeds, the chosen endpoint is stored and later calls
/// reuse it without probing again.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// The list is fixed when the type initializes. A non-empty DRANELOR_API_URL replaces both
    /// built-in endpoints with a single one, and an empty value counts as unset. Order matters
    /// because ConnectAsync tries the entries first to last.
    /// </summary>
    private static readonly Uri[] Endpoints = Environment.GetEnvironmentVariable("DRANELOR_API_URL") is { Length: > 0 } url
        ? [new(url)]
        : [
            new("https://launcher.example:17549/"),
            new("https://192.168.0.194:17549/")
        ];

    private readonly HttpClient _http = new(CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Null until a probe succeeds; only ConnectAsync assigns it.
    /// </summary>
    private Uri? _baseUri;

    /// <summary>
    /// Before any probe succeeds this falls back to the first endpoint, so Resolve still produces a
    /// usable URI.
    /// </summary>
    public Uri BaseUri => _baseUri ?? Endpoints[0];

    /// <summary>
    /// Returns false instead of throwing when no endpoint answers successfully. A probe timeout, a
    /// network error or a non-success status moves on to the next endpoint. Cancellation through
    /// the caller's own token propagates.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        foreach (var endpoint in Endpoints)
        {
            try
            {
                // The linked source ends the probe on either the caller's cancellation or the
                // 4-second limit. The exception filter below tells the two apart by checking the
                // caller's token.
                using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                probe.CancelAfter(TimeSpan.FromSeconds(4));
                using var response = await _http.GetAsync(new Uri(endpoint, "health"), probe.Token);
                if (response.IsSuccessStatusCode)
                {
                    _baseUri = endpoint;
                    return true;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (HttpRequestException)
            {
            }
        }
        return false;
    }

    public async Task<AuthResponse> LoginAsync(string username, string password, string clientToken, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        // Sends the three fields as a JSON body. For a 401 without a JSON message, the error
        // becomes the wrong-credentials text.
        using var response = await _http.PostAsJsonAsync(new Uri(BaseUri, "api/v1/auth/login"), new AuthRequest(username, password, clientToken), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response));
        }
        return await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Сервер вернул пустой ответ авторизации.");
    }

    /// <summary>
    /// Every failure yields false, including an unreachable server and cancellation. Callers
    /// therefore cannot tell a rejected token from a network outage.
    /// </summary>
    public async Task<bool> ValidateAsync(string token, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureConnectedAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, "api/v1/auth/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<LauncherConfig> GetConfigAsync(string token, string serverId, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        // Escaping stops characters such as & or spaces in serverId from breaking the query
        // string.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, "api/v1/config?serverId=" + Uri.EscapeDataString(serverId)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response));
        }
        return await response.Content.ReadFromJsonAsync<LauncherConfig>(cancellationToken)
               ?? throw new InvalidOperationException("Сервер не вернул конфигурацию запуска.");
    }

    public async Task<IReadOnlyList<ServerCatalogEntry>> GetServersAsync(string token, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, "api/v1/servers"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response));
        }
        // A JSON null body gives an empty list, unlike login and config, which throw.
        return await response.Content.ReadFromJsonAsync<List<ServerCatalogEntry>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// Keeps only the path and query of the configured public URL and re-bases them onto the
    /// connected endpoint. For example, a public path /yggdrasil/ fetches BaseUri plus yggdrasil/.
    /// The leading slash is trimmed because an absolute path would replace the base's own path.
    /// </summary>
    public async Task<string> GetYggdrasilMetadataAsync(LauncherConfig config, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        var external = new Uri(config.YggdrasilPublicUrl);
        return await _http.GetStringAsync(new Uri(BaseUri, external.PathAndQuery.TrimStart('/')), cancellationToken);
    }

    /// <summary>
    /// Does not use EnsureConnectedAsync, since the image comes from a separate host. A non-success
    /// status, a network error or the client timeout gives null; only the caller's cancellation
    /// propagates.
    /// </summary>
    public async Task<BitmapSource?> GetSkinHeadAsync(string uuid, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri($"https://skins.example/api/account/skins/hd/{uuid}.png"), cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The body is buffered into a seekable stream for decoding. OnLoad decodes during
            // EndInit, so the MemoryStream can be disposed on return. Freeze lets the bitmap be
            // used on another thread.
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            memory.Position = 0;
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = memory;
            source.EndInit();
            source.Freeze();
            // Width is treated as a multiple of 64. A 64-pixel skin gives scale 1 and crops the
            // 8×8 face at (8,8). A 512-pixel skin gives scale 8 and crops 64×64 at (64,64). Widths
            // under 64 clamp to scale 1.
            var scale = Math.Max(1, source.PixelWidth / 64);
            var head = new CroppedBitmap(source, new System.Windows.Int32Rect(8 * scale, 8 * scale, 8 * scale, 8 * scale));
            head.Freeze();
            return head;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<FileManifest> GetManifestAsync(string relativeOrAbsoluteUrl, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        return await _http.GetFromJsonAsync<FileManifest>(Resolve(relativeOrAbsoluteUrl), cancellationToken)
               ?? throw new InvalidOperationException("Файловый манифест пуст.");
    }

    public async Task<HttpResponseMessage> DownloadAsync(string relativeOrAbsoluteUrl, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        // ResponseHeadersRead returns once headers arrive, so large bodies can be streamed. The
        // caller owns the response and must check its status and dispose it.
        return await _http.GetAsync(Resolve(relativeOrAbsoluteUrl), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    public Uri Resolve(string relativeOrAbsoluteUrl)
    {
        // An absolute non-file URI is used as is. Anything else, including a string parsed as a
        // file URI such as "/files/x", is joined to BaseUri. The leading slash is trimmed so the
        // base's path is kept: "/files/x" becomes BaseUri plus files/x.
        return Uri.TryCreate(relativeOrAbsoluteUrl, UriKind.Absolute, out var uri) && !uri.IsFile ? uri : new Uri(BaseUri, relativeOrAbsoluteUrl.TrimStart('/'));
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // Probes only while no endpoint is stored; after the first success no further health check
        // happens here.
        if (_baseUri == null && !await ConnectAsync(cancellationToken))
        {
            throw new InvalidOperationException("Сервер Dranelor недоступен. Проверьте подключение к интернету.");
        }
    }

    /// <summary>
    /// Prefers "message", then "errorMessage", from a JSON body. A non-JSON or differently shaped
    /// body falls through to status text: 401 gives the wrong-credentials message, and 500 gives
    /// "Ошибка сервера: 500.".
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.TryGetProperty("message", out var message)) return message.GetString() ?? "Ошибка сервера";
            if (document.RootElement.TryGetProperty("errorMessage", out var error)) return error.GetString() ?? "Ошибка сервера";
        }
        catch
        {
            // Ответ не является JSON.
        }
        return response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            ? "Неверный логин или пароль."
            : $"Ошибка сервера: {(int)response.StatusCode}.";
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Accepts certificates with no policy errors. Otherwise it accepts only a name mismatch on the
    /// address-based fallback host, and only when the certificate's DNS name equals the primary
    /// host name. This lets that address serve the primary host's certificate.
    /// </summary>
    private static HttpClientHandler CreateHandler() => new()
    {
        ServerCertificateCustomValidationCallback = static (request, certificate, _, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None ||
            (request.RequestUri?.Host == "192.168.0.194" &&
             errors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch &&
             (certificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.DnsName, false)
                 .Equals("launcher.example", StringComparison.OrdinalIgnoreCase) ?? false))
    };
}
