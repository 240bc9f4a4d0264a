/*
 * Serves a single file over HTTP to other devices on the local network and reports how far each
 * download has got. TryStart picks a LAN IPv4 address for the URL, binds a listener on every
 * interface at the first port that starts, and calls Pump. Pump runs an accept loop on a
 * background task and hands each connection to ServeAsync. ServeAsync reads the request head,
 * answers favicon requests and a missing file with 404, and otherwise sends zip headers and
 * streams the file through Report. Dispose cancels the shared token and stops the listener, which
 * ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoTro.Desktop.Services
{
    /// <summary>
    /// Serves one on-disk .zip over the local network.
    /// Download URL: http://&lt;this PC&gt;:&lt;port&gt;/&lt;filename.zip&gt;
    /// </summary>
    public sealed class LanFileShare : IDisposable
    {
        /// <summary>
        /// Bound to IPAddress.Any, so it accepts on every interface even though Url names only one
        /// address.
        /// </summary>
        private readonly TcpListener _listener;
        private readonly string _filePath;
        /// <summary>
        /// One token is shared by the accept loop and every connection, and Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Built from the chosen LAN address, the port that started, and the percent-escaped file
        /// name.
        /// </summary>
        public string Url { get; }

        /// <summary>Download progress — 100% when the last byte is sent.</summary>
        public event Action<ArchiveProgress>? Progress;

        /// <summary>
        /// Instances come only from TryStart, and the listener is already started when one is made.
        /// </summary>
        private LanFileShare(TcpListener listener, string filePath, string url)
        {
            _listener = listener;
            _filePath = filePath;
            Url = url;
        }

        /// <summary>
        /// Start serving <paramref name="filePath"/>. Returns null if no file,
        /// no LAN interface, or all ports are busy.
        /// </summary>
        public static LanFileShare? TryStart(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            var ip = LanIpv4();
            if (ip is null) return null;

            // Escaped so the name is valid in a URL path, e.g. "my backup.zip" becomes
            // "my%20backup.zip".
            var name = Uri.EscapeDataString(Path.GetFileName(filePath));
            // Ports 8765 through 8819 are tried in order, 55 in all, and the first that starts is
            // kept.
            for (var port = 8765; port < 8820; port++)
            {
                try
                {
                    // Any exception here moves on to the next port, not only a busy one.
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    var url = $"http://{ip}:{port}/{name}";
                    var share = new LanFileShare(listener, filePath, url);
                    // Pump returns at once, and the accept loop runs on the thread pool.
                    share.Pump();
                    return share;
                }
                catch { /* port busy — try next */ }
            }
            return null;
        }

        private void Pump()
        {
            var ct = _cts.Token;
            // The loop ends when accepting throws, which happens once the token is cancelled or
            // the listener is stopped.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(ct); }
                    catch { break; }
                    // Each client gets its own task, so several downloads can run at once and all
                    // of them raise the same Progress event.
                    _ = Task.Run(() => ServeAsync(client, ct), ct);
                }
            }, ct);
        }

        private async Task ServeAsync(TcpClient client, CancellationToken ct)
        {
            // The name comes from the served path, not from the request.
            var fileName = Path.GetFileName(_filePath);
            try
            {
                using (client)
                await using (var stream = client.GetStream())
                {
                    // Only the request head is read, and the text is used just for the favicon and
                    // HEAD checks, so any other path gets the file.
                    var headers = await ReadHeadersAsync(stream, ct);

                    // Favicon requests get a 404.
                    if (headers.Contains("favicon", StringComparison.OrdinalIgnoreCase))
                    {
                        // The check scans the whole request head, not only the request line.
                        var nf = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(nf, ct);
                        return;
                    }

                    // Checked on every request, because the file can be removed after TryStart.
                    if (!File.Exists(_filePath))
                    {
                        var nf = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(nf, ct);
                        return;
                    }

                    // FileShare.ReadWrite lets the file open while another process has it open for
                    // writing, and SequentialScan suits one front-to-back read.
                    await using var input = new FileStream(
                        _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                        bufferSize: 1024 * 1024, FileOptions.SequentialScan);
                    var total = input.Length;
                    // Quotes are stripped so the name cannot end the quoted filename parameter
                    // early. filename* carries the name percent-escaped as UTF-8, so letters
                    // outside ASCII survive.
                    var safeName = fileName.Replace("\"", "");
                    var hdr = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\n" +
                        "Content-Type: application/zip\r\n" +
                        $"Content-Disposition: attachment; filename=\"{safeName}\"; filename*=UTF-8''{Uri.EscapeDataString(fileName)}\r\n" +
                        $"Content-Length: {total}\r\n" +
                        "Connection: close\r\n\r\n");
                    // Headers are sent before the HEAD check, so HEAD gets the same headers as GET
                    // but no body.
                    await stream.WriteAsync(hdr, ct);

                    // HEAD requests — headers only.
                    if (headers.StartsWith("HEAD ", StringComparison.OrdinalIgnoreCase))
                        return;

                    Report(new ArchiveProgress(0, fileName, 0, total));

                    var buffer = new byte[1024 * 1024];
                    // Because lastTicks starts at zero, the first chunk always reports.
                    long sent = 0, lastReport = 0, lastTicks = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                    {
                        await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                        sent += read;
                        var now = Environment.TickCount64;
                        // Reports at the end, after 4 MiB since the last report, or after 100 ms.
                        // With 1 MiB reads on a fast link that is every fourth chunk.
                        if (sent >= total || sent - lastReport >= 4L * 1024 * 1024 || now - lastTicks >= 100)
                        {
                            lastReport = sent;
                            lastTicks = now;
                            // Math.Max guards the division and Clamp keeps the fraction within
                            // 0..1.
                            Report(new ArchiveProgress(
                                Math.Clamp(sent / (double)Math.Max(1L, total), 0, 1),
                                fileName, sent, total));
                        }
                    }
                    // Sent after the loop whatever the throttle did.
                    Report(new ArchiveProgress(1, "Done", total, total));
                }
            }
            catch
            {
                // A client disconnect, a cancellation from Dispose or any other failure ends here.
                Report(new ArchiveProgress(0, "Interrupted", 0, 1));
            }
        }

        /// <summary>
        /// Handlers run on the connection's task, not the UI thread, and their exceptions are
        /// swallowed so they never end a transfer.
        /// </summary>
        private void Report(ArchiveProgress p)
        {
            try { Progress?.Invoke(p); } catch { /* UI may be closing */ }
        }

        /// <summary>
        /// Reads at most 8 KiB in steps of up to 512 bytes and stops at end of stream, at a full
        /// buffer, or when the bytes read so far end with the blank line CRLF CRLF.
        /// </summary>
        private static async Task<string> ReadHeadersAsync(NetworkStream stream, CancellationToken ct)
        {
            var buf = new byte[8192];
            var n = 0;
            while (n < buf.Length)
            {
                var r = await stream.ReadAsync(buf.AsMemory(n, Math.Min(512, buf.Length - n)), ct);
                if (r <= 0) break;
                n += r;
                if (n >= 4 &&
                    buf[n - 4] == (byte)'\r' && buf[n - 3] == (byte)'\n' &&
                    buf[n - 2] == (byte)'\r' && buf[n - 1] == (byte)'\n')
                    break;
            }
            return Encoding.ASCII.GetString(buf, 0, n);
        }

        /// <summary>
        /// Returns the first IPv4 address that passes the filters, so the choice depends on
        /// enumeration order when several adapters qualify.
        /// </summary>
        private static string? LanIpv4()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    // IPv4 only, so the address goes into the URL without brackets.
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    var address = ua.Address.ToString();
                    if (address.StartsWith("169.254.", StringComparison.Ordinal)) continue; // APIPA
                    return address;
                }
            }
            return null;
        }

        /// <summary>
        /// Cancel comes first so the loop sees cancellation, and Stop makes a pending accept throw.
        /// Transfers in flight share the token and end as Interrupted.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); } catch { }
            _cts.Dispose();
        }
    }
}
