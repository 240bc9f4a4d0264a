/*
 * Starts a LAN share for one temp file and checks it from this machine. A HEAD request over a raw
 * socket must give a 200 status line and headers with no body. A GET must return the file's bytes
 * with its name in Content-Disposition, and the share's Progress event must end at Fraction 1 with
 * every byte counted. A path that does not exist gives no share at all.
 */
using System.Net.Sockets;
using System.Text;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop.Tests;

public class LanFileShareTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Serves_the_file_on_its_port_and_answers_head_with_headers_only()
    {
        var path = _dir.File("my photos.piczip", "zip bytes here");
        using var share = LanFileShare.TryStart(path);
        Assert.NotNull(share);
        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // Progress.
        var done = new TaskCompletionSource<ArchiveProgress>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a report at Fraction 1 completes the task; TrySetResult ignores any further report
        // at 1.
        share.Progress += p => { if (p.Fraction >= 1) done.TrySetResult(p); };
        // Only this machine's loopback is called, on the port the advertised URL names.
        var url = new Uri(share.Url);
        var local = new UriBuilder(url) { Host = "127.0.0.1" }.Uri;

        // RawAsync reads until the connection closes, so this also requires the share to close it
        // after the HEAD response. A reply ending in the blank line after the headers shows that
        // no body followed.
        var head = await RawAsync(url.Port, $"HEAD {url.AbsolutePath} HTTP/1.1\r\nHost: x\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK", head);
        Assert.EndsWith("\r\n\r\n", head);

        using var http = new HttpClient();
        using var res = await http.GetAsync(local);
        Assert.Equal("zip bytes here", await res.Content.ReadAsStringAsync());
        Assert.Equal("my photos.piczip", res.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        // The 10 second limit turns a missing final report into a failure instead of a hung test.
        var last = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // "zip bytes here" is 14 bytes, so the last report must count the whole file.
        Assert.Equal(14, last.BytesDone);
    }

    [Fact]
    public void TryStart_gives_null_for_a_missing_file()
    {
        Assert.Null(LanFileShare.TryStart(Path.Combine(_dir.Path, "gone.piczip")));
    }

    private static async Task<string> RawAsync(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        using var reader = new StreamReader(stream, Encoding.ASCII);
        return await reader.ReadToEndAsync();
    }
}
