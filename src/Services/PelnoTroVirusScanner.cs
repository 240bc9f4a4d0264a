/*
 * Runs quick local checks on files before upload and reports the first threat found.
 * ScanFilesAsync scans a list on a background thread, reporting byte-weighted progress, and stops
 * at the first hit. ScanFile reads up to 4 MiB of a file into a pooled buffer and checks it for
 * the EICAR test signature, script command patterns and executable content. Files up to 64 MiB
 * that the sample did not cover are then searched whole for the signature. A file that cannot be
 * opened or read counts as a threat.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelnoTro.Desktop.Services;

/// <summary>
/// Reason is empty when IsThreat is false.
/// </summary>
public readonly record struct VirusScanResult(bool IsThreat, string FileName, string Reason)
{
    public static VirusScanResult Clean(string fileName) => new(false, fileName, "");
}

public static class PelnoTroVirusScanner
{
    /// <summary>
    /// The standard antivirus test string, matched as raw ASCII bytes.
    /// </summary>
    private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(
        @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
    /// <summary>
    /// Size of the leading sample used for all pattern checks.
    /// </summary>
    private const int SampleBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Above this size only the sample is searched for the test signature.
    /// </summary>
    private const long FullScanLimit = 64L * 1024 * 1024;

    /// <summary>
    /// Returns the first threat, or null when none is found. Cancellation is checked before each
    /// file, so a file already being scanned runs to the end.
    /// </summary>
    public static Task<VirusScanResult?> ScanFilesAsync(
        IReadOnlyList<string> paths,
        IProgress<ArchiveProgress>? progress,
        CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Missing files count as zero bytes, so they add nothing to the progress total.
            var lengths = paths.Select(p => File.Exists(p) ? new FileInfo(p).Length : 0).ToArray();
            // Keeps the ratio defined when every file is empty or missing.
            var total = Math.Max(1, lengths.Sum());
            long done = 0;
            for (var i = 0; i < paths.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress names the file about to be scanned, with bytes finished before it.
                progress?.Report(new ArchiveProgress(
                    (double)done / total,
                    Path.GetFileName(paths[i]),
                    done,
                    total));
                // ScanFile opens the file again, so a file removed since the length was taken is
                // reported as a threat through its IOException path.
                var result = ScanFile(paths[i]);
                if (result.IsThreat) return result;
                done += lengths[i];
            }
            progress?.Report(new ArchiveProgress(1, "Clean", total, total));
            return (VirusScanResult?)null;
        }, ct);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: signature, script patterns, executable
    /// patterns, then the full-file signature search.
    /// </summary>
    public static VirusScanResult ScanFile(string path)
    {
        var fileName = Path.GetFileName(path);
        try
        {
            // Shared read/write access lets files that another process holds open still be
            // inspected.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                1024 * 1024,
                FileOptions.SequentialScan);
            // An empty file is returned at once as having no threat.
            if (stream.Length == 0) return VirusScanResult.Clean(fileName);

            // The cast is safe because the value is capped at SampleBytes.
            var size = (int)Math.Min(stream.Length, SampleBytes);
            // The pool may hand back a larger array, so only the first size bytes are treated as
            // data.
            var buffer = ArrayPool<byte>.Shared.Rent(size);
            try
            {
                var read = ReadAtMost(stream, buffer, size);
                if (Contains(buffer.AsSpan(0, read), Eicar))
                    return new VirusScanResult(true, fileName, "EICAR antivirus test signature");

                // Pattern checks work on text decoded from the sample only.
                var text = DecodeSearchText(buffer, read);
                var script = DetectScriptThreat(path, text);
                if (script is not null) return new VirusScanResult(true, fileName, script);

                // The executable checks run only when the bytes form a PE image, whatever the
                // extension.
                if (LooksLikePe(buffer.AsSpan(0, read)))
                {
                    var pe = DetectPeThreat(path, text);
                    if (pe is not null) return new VirusScanResult(true, fileName, pe);
                }

                // Runs only when the sample stopped short of the end, for example a 10 MiB file,
                // of which 4 MiB were sampled, is searched whole.
                if (stream.Length <= FullScanLimit && read < stream.Length)
                {
                    // The search restarts from the beginning and reuses the rented buffer.
                    stream.Position = 0;
                    if (ContainsInStream(stream, Eicar, buffer))
                        return new VirusScanResult(true, fileName, "EICAR antivirus test signature");
                }
                return VirusScanResult.Clean(fileName);
            }
            finally
            {
                // Clears the sampled bytes before the buffer goes back to the shared pool.
                CryptographicOperations.ZeroMemory(buffer.AsSpan(0, size));
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Unreadable files are reported as threats, so they are blocked rather than passed.
            return new VirusScanResult(true, fileName, "file could not be safely inspected (access denied)");
        }
        catch (IOException ex)
        {
            return new VirusScanResult(true, fileName, "file could not be safely inspected: " + ex.Message);
        }
    }

    /// <summary>
    /// Only runs for script-type extensions. Each rule needs all its phrases somewhere in the text,
    /// in any order.
    /// </summary>
    private static string? DetectScriptThreat(string path, string text)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".ps1" or ".bat" or ".cmd" or ".vbs" or ".vbe" or ".jse" or ".wsf"
            or ".hta" or ".reg" or ".psm1" or ".js"))
            return null;
        if (HasAll(text, "powershell", "-encodedcommand") || HasAll(text, "powershell", "-enc ", "frombase64string"))
            return "encoded PowerShell command";
        if (HasAll(text, "invoke-expression", "downloadstring") || HasAll(text, "iex", "new-object net.webclient", "download"))
            return "download-and-execute PowerShell chain";
        if (HasAll(text, "wscript.shell", ".run", "http"))
            return "script downloads and launches a remote payload";
        if (HasAll(text, "certutil", "-urlcache", "http"))
            return "certutil remote payload download";
        if (HasAll(text, "mshta", "http"))
            return "remote HTA execution";
        if (HasAll(text, "reg add", "\\currentversion\\run", "/d"))
            return "startup persistence command";
        return null;
    }

    /// <summary>
    /// A PE image under any non-executable extension is flagged at once, for example "executable
    /// content disguised as .png". Otherwise the indicator checks are reported in order: credential
    /// theft, ransomware, injection, dropper.
    /// </summary>
    private static string? DetectPeThreat(string path, string text)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".exe" or ".dll" or ".scr" or ".com" or ".cpl" or ".sys"))
            return "executable content disguised as " + (string.IsNullOrEmpty(ext) ? "an extensionless file" : ext);

        var injection = HasAll(text, "virtualalloc", "writeprocessmemory", "createremotethread");
        var credentialTheft = HasAny(text, "sekurlsa::logonpasswords", "lsadump::sam", "mimikatz");
        var ransomware = HasAny(text, "your files have been encrypted", "recover your files", "decrypt_instruction")
                         && HasAny(text, "bitcoin", "monero", ".onion");
        var dropper = HasAny(text, "urldownloadtofile", "internetopenurl")
                      && HasAny(text, "shellexecute", "winexec", "createprocess");
        if (credentialTheft) return "credential-theft indicators";
        if (ransomware) return "ransomware note and payment indicators";
        if (injection) return "process-injection API combination";
        if (dropper) return "download-and-execute API combination";
        return null;
    }

    /// <summary>
    /// Checks the DOS "MZ" header, reads the 32-bit offset stored at 0x3C, and requires "PE\0\0"
    /// there. The offset must leave four bytes inside the sample, so a header beyond it reads as
    /// not PE.
    /// </summary>
    private static bool LooksLikePe(ReadOnlySpan<byte> data)
    {
        if (data.Length < 0x40 || data[0] != 0x4D || data[1] != 0x5A) return false;
        var offset = BitConverter.ToInt32(data.Slice(0x3C, 4));
        return offset >= 0 && offset <= data.Length - 4
               && data[offset] == 0x50 && data[offset + 1] == 0x45 && data[offset + 2] == 0 && data[offset + 3] == 0;
    }

    /// <summary>
    /// Joins an ASCII view and a UTF-16 little-endian view, so both narrow and wide strings can be
    /// matched, then lowercases them. An odd count drops the last byte from the UTF-16 view: 5
    /// bytes gives 4.
    /// </summary>
    private static string DecodeSearchText(byte[] data, int count)
    {
        var ascii = Encoding.ASCII.GetString(data, 0, count);
        var even = count - (count % 2);
        var unicode = Encoding.Unicode.GetString(data, 0, even);
        return (ascii + "\n" + unicode).ToLowerInvariant();
    }

    private static bool HasAll(string text, params string[] values) =>
        values.All(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));

    private static bool HasAny(string text, params string[] values) =>
        values.Any(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Loops because one Read call may return fewer bytes than asked; stops early at end of stream.
    /// </summary>
    private static int ReadAtMost(Stream stream, byte[] buffer, int count)
    {
        var total = 0;
        while (total < count)
        {
            var read = stream.Read(buffer, total, count - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Keeps the last needle-length-minus-one bytes of each chunk at the buffer start, so a match
    /// split across two reads is still found.
    /// </summary>
    private static bool ContainsInStream(Stream stream, ReadOnlySpan<byte> needle, byte[] buffer)
    {
        var overlap = needle.Length - 1;
        var carried = 0;
        while (true)
        {
            var read = stream.Read(buffer, carried, buffer.Length - carried);
            if (read == 0) return false;
            var total = carried + read;
            if (Contains(buffer.AsSpan(0, total), needle)) return true;
            carried = Math.Min(overlap, total);
            Array.Copy(buffer, total - carried, buffer, 0, carried);
        }
    }

    private static bool Contains(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle) =>
        haystack.IndexOf(needle) >= 0;
}
