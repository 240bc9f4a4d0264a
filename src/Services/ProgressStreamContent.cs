/*
 * Uploads a stream as HTTP content and reports the fraction of bytes sent. Both serialize
 * overrides copy the stream in 80 KB chunks, reporting sent/length after each write and 1 at the
 * end.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoTro.Desktop.Services;

/// <summary>
/// Streams file content and reports progress.
/// </summary>
internal sealed class ProgressStreamContent : StreamContent
{
    private readonly Stream _stream;
    private readonly long _length;
    private readonly IProgress<double>? _progress;

    public ProgressStreamContent(Stream stream, IProgress<double>? progress) : base(stream)
    {
        _stream = stream;
        // -1 marks an unknown length; then only the final report of 1 is made.
        _length = stream.CanSeek ? stream.Length : -1;
        _progress = progress;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken) =>
        CopyAsync(stream, cancellationToken);

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        CopyAsync(stream, CancellationToken.None);

    private async Task CopyAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long sent = 0;
        int read;
        // Reads from the current position of the stream passed in, not from the start.
        while ((read = await _stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
            sent += read;
            // A zero-length stream also skips per-chunk reports.
            if (_length > 0)
                _progress?.Report(Math.Min(1d, (double)sent / _length));
        }
        // Sent even if nothing was copied, so callers always see completion.
        _progress?.Report(1);
    }
}
