// Stand-in for the PelnoTro API server: only the calls PelnoTroClient makes, for one account given
// in configuration (--user, --email, --password, --plan), with uploads kept in --store or a temp
// folder.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace PelnoTroServer;

public static class StubServer
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var store = Path.GetFullPath(config["store"] ?? Path.Combine(Path.GetTempPath(), "pelnotro-stub-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(store);
        var tokens = new ConcurrentDictionary<string, string>();

        app.MapPost("/api/v1/auth/login", async (HttpRequest req) =>
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            var login = doc.RootElement.TryGetProperty("username_or_email", out var l) ? l.GetString() : null;
            var password = doc.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
            var user = config["user"];
            var knownLogin = !string.IsNullOrEmpty(login) &&
                             (string.Equals(login, user, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(login, config["email"], StringComparison.OrdinalIgnoreCase));
            if (!knownLogin || string.IsNullOrEmpty(password) || password != config["password"])
                return Error(401, "Invalid username/email or password.");

            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = user ?? login!;
            return Results.Json(new { data = new { api_token = token, username = tokens[token], plan = config["plan"] ?? "free" } });
        });

        app.MapGet("/api/v1/account", (HttpRequest req) =>
            tokens.TryGetValue(req.Headers["X-Api-Token"].ToString(), out var username)
                ? Results.Json(new { data = new { username } })
                : Error(401, "Invalid or expired API token."));

        app.MapPost("/api/v1/upload", async (HttpRequest req) =>
        {
            if (!tokens.ContainsKey(req.Headers["X-Api-Token"].ToString()))
                return Error(401, "Invalid or expired API token.");
            // isPrivate is accepted but has no effect here: every stored image is served by its link.
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            var file = form?.Files["image"];
            if (file is null || file.Length == 0)
                return Error(400, "No image file was sent.");

            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(file.FileName)).ToLowerInvariant();
            await using (var output = File.Create(Path.Combine(store, name)))
                await file.CopyToAsync(output);

            var title = Path.GetFileName(file.FileName);
            var origin = $"{req.Scheme}://{req.Host}";
            var direct = $"{origin}/i/{name}";
            var page = $"{origin}/p/{name}";
            var alt = WebUtility.HtmlEncode(title);
            return Results.Json(new
            {
                success = true,
                data = new
                {
                    title,
                    links = new
                    {
                        page,
                        direct,
                        bbcode = $"[url={page}][img]{direct}[/img][/url]",
                        markdown = $"![{title}]({direct})",
                        html = $"<a href=\"{page}\"><img src=\"{direct}\" alt=\"{alt}\"></a>",
                    },
                },
            });
        });

        // Stored names are generated above, so anything with a path in it is simply not found.
        app.MapGet("/i/{name}", (string name) =>
        {
            var path = Path.Combine(store, Path.GetFileName(name));
            if (!File.Exists(path)) return Results.NotFound();
            return Results.File(path, ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream");
        });

        app.MapGet("/p/{name}", (string name) =>
            File.Exists(Path.Combine(store, Path.GetFileName(name)))
                ? Results.Content($"<!doctype html><title>{WebUtility.HtmlEncode(name)}</title><img src=\"/i/{WebUtility.UrlEncode(name)}\">", "text/html")
                : Results.NotFound());

        return app;
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new { success = false, error = new { message } }, statusCode: status);
}
