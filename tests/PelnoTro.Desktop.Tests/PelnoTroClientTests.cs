using Microsoft.AspNetCore.Builder;
using PelnoTro.Desktop.Services;
using PelnoTroServer;

namespace PelnoTro.Desktop.Tests;

public class PelnoTroClientTests : IAsyncLifetime, IDisposable
{
    // A 1x1 transparent PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private readonly TempDir _dir = new();
    private readonly PelnoTroClient _client = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private WebApplication _server = null!;
    private string _baseUrl = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and the Logging setting cuts the server's
        // output down to warnings.
        _server = StubServer.Build(new[]
        {
            "--urls", "http://127.0.0.1:0", "--user", "demo", "--email", "demo@example.com",
            "--password", "secret", "--plan", "free", "--store", Path.Combine(_dir.Path, "store"),
            "--Logging:LogLevel:Default", "Warning",
        });
        await _server.StartAsync();
        // The actual address, with the port the system chose, is only known after StartAsync.
        _baseUrl = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    public void Dispose()
    {
        _client.Dispose();
        _dir.Dispose();
    }

    [Fact]
    public void EnumerateImages_finds_images_in_folders_and_given_files_in_any_case()
    {
        var nested = _dir.File("pics/sub/a.PNG", "x");
        var given = _dir.File("loose.JpEg", "x");
        _dir.File("pics/readme.txt", "x");
        var other = _dir.File("notes.doc", "x");

        // The empty string and the .doc file are dropped, the folder is searched down into its
        // subfolder, and here the results follow the input order, with the folder's image first.
        var found = PelnoTroClient.EnumerateImages(new[] { Path.Combine(_dir.Path, "pics"), given, other, "" }).ToList();

        Assert.Equal(new[] { nested, given }, found);
    }

    [Fact]
    public async Task LoginAsync_returns_the_account_or_the_server_message()
    {
        // Logging in with the email in a different case succeeds, and the username returned is the
        // account name rather than the text typed.
        var (ok, token, user, plan, _) = await _client.LoginAsync(_baseUrl, "Demo@Example.com", "secret");
        var wrong = await _client.LoginAsync(_baseUrl, "demo", "nope");

        Assert.True(ok);
        Assert.False(string.IsNullOrWhiteSpace(token));
        Assert.Equal(("demo", "free"), (user, plan));
        Assert.False(wrong.ok);
        // On failure the client passes on the message from the server's error body.
        Assert.Equal("Invalid username/email or password.", wrong.error);
    }

    [Fact]
    public async Task ValidateTokenAsync_accepts_only_an_issued_token()
    {
        var token = (await _client.LoginAsync(_baseUrl, "demo", "secret")).apiToken!;

        var valid = await _client.ValidateTokenAsync(_baseUrl, token);
        // The stub only knows tokens from its own logins, so any other string is refused with an
        // error text.
        var other = await _client.ValidateTokenAsync(_baseUrl, "not-a-token");

        Assert.Equal((true, "demo"), (valid.ok, valid.username));
        Assert.False(other.ok);
        Assert.False(string.IsNullOrWhiteSpace(other.error));
    }

    [Fact]
    public async Task UploadAsync_returns_working_links_or_the_server_message()
    {
        var token = (await _client.LoginAsync(_baseUrl, "demo", "secret")).apiToken!;
        var file = Path.Combine(_dir.Path, "dot.png");
        File.WriteAllBytes(file, Png);
        var reports = new List<double>();

        // The upload uses a token from a real login, and the last progress value reported must be
        // exactly 1.
        var result = await _client.UploadAsync(_baseUrl, token, file, false, new SyncProgress<double>(reports));
        var refused = await _client.UploadAsync(_baseUrl, "bad-token", file, false);

        Assert.True(result.Success, result.Error);
        Assert.All(new[] { result.PageUrl, result.DirectUrl, result.BbCode, result.Markdown, result.Html },
            link => Assert.False(string.IsNullOrWhiteSpace(link)));
        Assert.Equal(1, reports[^1]);
        using var http = new HttpClient();
        // Downloading the direct link must return the PNG bytes unchanged, which shows the link
        // leads to the stored file.
        Assert.Equal(Png, await http.GetByteArrayAsync(result.DirectUrl));
        Assert.False(refused.Success);
        // A bad token must surface the server's own 401 message, not a generic failure.
        Assert.Equal("Invalid or expired API token.", refused.Error);
    }
}
