/*
 * Talks to the service's HTTP API and finds image files to send. EnumerateImages expands paths
 * into full image paths. ValidateTokenAsync and LoginAsync check or obtain an API token.
 * UploadAsync posts one file as multipart form data through ProgressStreamContent and maps the
 * JSON reply into an UploadResultDto. The network methods share one HttpClient, build URLs with
 * Combine and return failures, thrown exceptions included, as error values; TryError pulls a
 * readable message from an error body.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using PelnoTro.Desktop.Models;

namespace PelnoTro.Desktop.Services;

public sealed class PelnoTroClient : IDisposable
{
    /// <summary>
    /// One client serves every request; the ten-minute timeout applies to each whole request,
    /// upload body included.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Lazily yields full paths: an existing file only if its extension is an image type, a
    /// directory as every image file in it and all its subfolders. Blank, missing and non-image
    /// paths are skipped, and duplicates are not removed.
    /// </summary>
    public static IEnumerable<string> EnumerateImages(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            // A file that exists but is not an image falls through to the directory check, which
            // fails, so it is dropped.
            if (File.Exists(p) && IsImage(p)) yield return Path.GetFullPath(p);
            else if (Directory.Exists(p))
            {
                foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                {
                    if (IsImage(f)) yield return Path.GetFullPath(f);
                }
            }
        }
    }

    /// <summary>
    /// A path with no extension gives an empty string, which is not in the set, so the result is
    /// false.
    /// </summary>
    public static bool IsImage(string path) => ImageExt.Contains(Path.GetExtension(path));

    /// <summary>
    /// Matching ignores case, so ".PNG" and ".png" both count.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".avif",
    };

    /// <summary>
    /// Returns ok with the username (null if absent) and an empty error, or not ok with a message.
    /// A success reply that is not valid JSON is caught and reported as failure.
    /// </summary>
    public async Task<(bool ok, string? username, string? error)> ValidateTokenAsync(
        string baseUrl,
        string token,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Combine(baseUrl, "/api/v1/account"));
            req.Headers.TryAddWithoutValidation("X-Api-Token", token);
            using var res = await _http.SendAsync(req, ct);
            var json = await res.Content.ReadAsStringAsync(ct);
            // Prefers the server's own error text and falls back to the status code and reason,
            // for example "401 Unauthorized".
            if (!res.IsSuccessStatusCode)
                return (false, null, TryError(json) ?? $"{(int)res.StatusCode} {res.ReasonPhrase}");

            using var doc = JsonDocument.Parse(json);
            // Accepts the payload either wrapped in a "data" object or at the root.
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            var username = data.TryGetProperty("username", out var u) ? u.GetString() : null;
            return (true, username, "");
        }
        catch (Exception ex) { return (false, null, ex.Message); }
    }

    /// <summary>
    /// Trades credentials for an API token. A 2xx reply without a non-blank api_token still counts
    /// as failure.
    /// </summary>
    public async Task<(bool ok, string? apiToken, string? username, string? plan, string? error)> LoginAsync(
        string baseUrl,
        string usernameOrEmail,
        string password,
        CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { username_or_email = usernameOrEmail, password });
            using var req = new HttpRequestMessage(HttpMethod.Post, Combine(baseUrl, "/api/v1/auth/login"));
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req, ct);
            var json = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                return (false, null, null, null, TryError(json) ?? $"{(int)res.StatusCode} {res.ReasonPhrase}");

            using var doc = JsonDocument.Parse(json);
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            var token = data.TryGetProperty("api_token", out var t) ? t.GetString() : null;
            var username = data.TryGetProperty("username", out var u) ? u.GetString() : null;
            var plan = data.TryGetProperty("plan", out var p) ? p.GetString() : null;
            if (string.IsNullOrWhiteSpace(token))
                return (false, null, null, null, "Login succeeded but no API token was returned.");
            return (true, token, username, plan, "");
        }
        catch (Exception ex) { return (false, null, null, null, ex.Message); }
    }

    /// <summary>
    /// Streams the file and reports its share of bytes sent through progress. Any exception,
    /// including cancellation, a missing file or bad JSON, becomes a failed result rather than
    /// propagating.
    /// </summary>
    public async Task<UploadResultDto> UploadAsync(
        string baseUrl,
        string token,
        string filePath,
        bool isPrivate,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            // The file stays open until the request finishes, because the body is read from it
            // while sending.
            await using var fs = File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();
            var fileContent = new ProgressStreamContent(fs, progress);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GuessMime(filePath));
            content.Add(fileContent, "image", Path.GetFileName(filePath));
            content.Add(new StringContent(isPrivate ? "true" : "false"), "isPrivate");

            using var req = new HttpRequestMessage(HttpMethod.Post, Combine(baseUrl, "/api/v1/upload"));
            req.Headers.TryAddWithoutValidation("X-Api-Token", token);
            req.Content = content;

            // Returns once headers arrive; the body is then read in full as text.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            var json = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                return new UploadResultDto { Success = false, Error = TryError(json) ?? $"{(int)res.StatusCode}" };

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A 2xx reply can still carry "success": false, which is treated as a failure.
            if (root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False)
                return new UploadResultDto { Success = false, Error = TryError(json) ?? "Upload failed" };

            var data = root.TryGetProperty("data", out var d) ? d : root;
            // If "links" is absent, the default JsonElement has an undefined kind, so L returns
            // null for every name.
            var links = data.TryGetProperty("links", out var l) ? l : default;

            string? L(string name) =>
                links.ValueKind == JsonValueKind.Object && links.TryGetProperty(name, out var v)
                    ? v.GetString()
                    : null;

            // Page and direct URLs fall back to the flat "url" and "direct_url" fields when links
            // lack them; the title falls back to the file name.
            return new UploadResultDto
            {
                Success = true,
                Title = data.TryGetProperty("title", out var title) ? title.GetString() : Path.GetFileName(filePath),
                PageUrl = L("page") ?? (data.TryGetProperty("url", out var u) ? u.GetString() : null),
                DirectUrl = L("direct") ?? (data.TryGetProperty("direct_url", out var du) ? du.GetString() : null),
                BbCode = L("bbcode"),
                Markdown = L("markdown"),
                Html = L("html"),
            };
        }
        catch (Exception ex)
        {
            return new UploadResultDto { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Trailing slashes on the base are removed so the path's leading slash is not doubled: "host/"
    /// becomes "host/api/v1/upload".
    /// </summary>
    private static string Combine(string baseUrl, string path) =>
        baseUrl.TrimEnd('/') + path;

    /// <summary>
    /// Any extension not listed, including .jpg, .jpeg and none, is sent as image/jpeg.
    /// </summary>
    private static string GuessMime(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            ".avif" => "image/avif",
            _ => "image/jpeg",
        };

    /// <summary>
    /// Looks for error.message, then error as a string, then a top-level message. A body that is
    /// not JSON, or an error value of another kind, makes a call throw inside the try, so the
    /// result is null.
    /// </summary>
    private static string? TryError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m))
                    return m.GetString();
                return err.GetString();
            }
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return msg.GetString();
        }
        catch { }
        return null;
    }
}
