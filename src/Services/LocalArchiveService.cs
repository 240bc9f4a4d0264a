/*
 * Builds and unpacks ZIP archives off the calling thread, with optional AES-256 password
 * protection and progress reporting. Creation reads the listed source files in order and picks
 * Stored or Deflated for each entry from its extension or a byte-entropy sample. Each entry is
 * streamed through one pooled buffer. Extraction first checks entry counts, sizes and names, then
 * writes every entry into a hidden quarantine folder beside the destination and scans each file.
 * Only after every entry passes is the tree moved into the destination. Both paths copy through
 * CopyWithProgress, which throttles progress reports and, on extraction, enforces the per-entry
 * byte limit.
 */
using System.Buffers;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace PelnoTro.Desktop.Services;

/// <summary>Offline ZIP / PicZip with AES password support.</summary>
public static class LocalArchiveService
{
    /// <summary>
    /// Size of the pooled copy buffer and of every FileStream buffer here; CopyWithProgress never
    /// reads more than this per call.
    /// </summary>
    private const int IoBufferBytes = 1024 * 1024; // 1 MB
    /// <summary>
    /// Upper bound on file entries that ValidateArchive accepts before anything is written.
    /// </summary>
    private const int MaxArchiveEntries = 100_000;
    /// <summary>
    /// Per-entry ceiling, checked against the header size in ValidateArchive and again against the
    /// bytes actually written in CopyWithProgress.
    /// </summary>
    private const long MaxEntryBytes = 512L * 1024 * 1024 * 1024;      // 512 GB
    /// <summary>
    /// Ceiling on the sum of the positive header sizes across all entries.
    /// </summary>
    private const long MaxArchiveBytes = 2L * 1024 * 1024 * 1024 * 1024; // 2 TB

    /// <summary>
    /// An empty list throws before any folder or file is touched, while pairs whose source no
    /// longer exists are dropped silently inside the worker.
    /// </summary>
    public static async Task CreateZipAsync(
        IReadOnlyList<(string SourcePath, string EntryName)> files,
        string zipPath,
        string password,
        IProgress<ArchiveProgress>? progress,
        CancellationToken ct)
    {
        if (files.Count == 0)
        {
            throw new InvalidOperationException("No files to zip.");
        }

        // A bare file name has no directory part, so no folder is created and the path resolves
        // against the working directory.
        var outDir = Path.GetDirectoryName(zipPath);
        if (!string.IsNullOrEmpty(outDir))
        {
            Directory.CreateDirectory(outDir);
        }

        await Task.Run(() =>
        {
            // Sizes are read once here, and entry headers and progress use these values even if a
            // file changes while it is being zipped.
            var ordered = files
                .Where(f => File.Exists(f.SourcePath))
                .Select(f => (f.SourcePath, f.EntryName, Size: new FileInfo(f.SourcePath).Length))
                .ToList();

            long totalBytes = ordered.Sum(f => f.Size);
            // Clamped to 1 so the progress fraction never divides by zero when every file is
            // empty.
            if (totalBytes <= 0)
            {
                totalBytes = 1;
            }

            // OpenWriteFast uses FileMode.Create, so an existing file at zipPath is truncated.
            using var output = OpenWriteFast(zipPath);
            using var zip = new ZipOutputStream(output);
            zip.IsStreamOwner = true;
            zip.UseZip64 = UseZip64.On;

            // One password, AES-256, on every entry.
            const short aesKeySize = 256;
            // A null or empty password yields an unencrypted archive; otherwise the one password
            // covers every entry.
            bool useAes = !string.IsNullOrEmpty(password);
            if (useAes) zip.Password = password;

            // Compression is CPU-bound, so the fastest DEFLATE level is used.
            zip.SetLevel(1);

            // Final entry names are compared case-insensitively, so "A.txt" and "a.txt" receive
            // distinct names.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One rented buffer serves every entry and goes back to the pool in the finally block,
            // even on cancellation or failure.
            var buffer = ArrayPool<byte>.Shared.Rent(IoBufferBytes);
            long bytesDone = 0;

            try
            {
                foreach (var file in ordered)
                {
                    var sourcePath = file.SourcePath;
                    var entryName = file.EntryName;
                    var length = file.Size;
                    ct.ThrowIfCancellationRequested();

                    // Resolved before the progress report so the report shows the name actually
                    // written.
                    var finalName = MakeUniqueEntryName(entryName, used);
                    progress?.Report(new ArchiveProgress(bytesDone / (double)totalBytes, finalName, bytesDone, totalBytes));

                    // Already-compressed media, game archives and containers
                    // gain nothing from DEFLATE and only cost CPU. Store those.
                    bool store = ShouldStore(sourcePath, length);

                    var entry = new ZipEntry(ZipEntry.CleanName(finalName))
                    {
                        DateTime = File.GetLastWriteTime(sourcePath),
                        Size = length,
                        CompressionMethod = store ? CompressionMethod.Stored : CompressionMethod.Deflated
                    };
                    if (useAes)
                    {
                        // The key size is set on each entry, because the stream password alone
                        // does not mark an entry for AES.
                        entry.AESKeySize = aesKeySize;
                    }

                    // The level follows the store decision for each entry: 0 for Stored entries
                    // and 1 for Deflated ones.
                    zip.SetLevel(store ? 0 : 1);
                    zip.PutNextEntry(entry);

                    using var input = OpenReadFast(sourcePath);
                    // bytesDone is passed as the base so progress within an entry continues from
                    // the running total.
                    CopyWithProgress(input, zip, buffer, length, bytesDone, totalBytes, finalName, progress, ct);

                    zip.CloseEntry();
                    // Advances by the pre-measured size rather than by the bytes actually read.
                    bytesDone += length;
                }

                // Finish writes the archive's central directory and must come after the last
                // CloseEntry.
                zip.Finish();
                progress?.Report(new ArchiveProgress(1, "Done", totalBytes, totalBytes));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }, ct);
    }

    /// <summary>
    /// Extraction is all or nothing for destDir: files reach it only in the final merge, so an
    /// error or cancellation leaves it untouched.
    /// </summary>
    public static async Task ExtractZipAsync(string zipPath, string destDir, string? password, IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        await Task.Run(() =>
        {
            using var zip = new ZipFile(OpenReadFast(zipPath));
            if (!string.IsNullOrEmpty(password))
            {
                zip.Password = password;
            }

            // Directory entries are skipped, and folders are created from the file paths instead.
            var entries = zip.Cast<ZipEntry>().Where(e => e.IsFile).ToList();
            ValidateArchive(entries);
            // Unknown or negative sizes count as zero. If all are zero, the entry count stands in
            // as the total, so three size-less entries give a total of 3.
            long totalBytes = entries.Sum(e => e.Size > 0 ? e.Size : 0);
            if (totalBytes <= 0)
            {
                totalBytes = Math.Max(1, entries.Count);
            }

            // The quarantine sits beside destDir in its parent. A destDir that is a drive root has
            // no parent and falls back to LocalApplicationData.
            var destinationParent = Path.GetDirectoryName(Path.GetFullPath(destDir))
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(destinationParent);
            // The check uses the header-based total, which can understate the real output when
            // headers report zero.
            EnsureFreeSpace(destinationParent, totalBytes);
            var quarantine = Path.Combine(destinationParent, ".pelnotro-quarantine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(quarantine);
            // The trailing separator makes the prefix test exact. Without it, a path in a sibling
            // folder such as "...quarantine-abcX" would still match "...quarantine-abc".
            var safeRoot = Path.GetFullPath(quarantine).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var buffer = ArrayPool<byte>.Shared.Rent(IoBufferBytes);
            long bytesDone = 0;

            try
            {
                foreach (ZipEntry entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // The raw name is checked before CleanName, so "..", rooted paths and colons
                    // are rejected rather than rewritten.
                    ValidateEntryName(entry.Name);
                    var entryPath = ZipEntry.CleanName(entry.Name);
                    var target = Path.GetFullPath(Path.Combine(safeRoot, entryPath.Replace('/', Path.DirectorySeparatorChar)));
                    // A second containment check on the fully resolved path catches anything that
                    // still escapes the quarantine.
                    if (!target.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Blocked an unsafe archive entry.");
                    }
                    // The Unix file-type bits marking a symbolic link abort the whole extraction.
                    if (IsSymbolicLink(entry))
                    {
                        throw new InvalidDataException("Blocked symbolic-link entry: " + entryPath);
                    }

                    var parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // The header size only drives progress and the final-chunk test; the byte
                    // limit is enforced on what is actually written.
                    var entrySize = entry.Size > 0 ? entry.Size : 0;
                    progress?.Report(new ArchiveProgress(bytesDone / (double)totalBytes, entryPath, bytesDone, totalBytes));

                    using var input = zip.GetInputStream(entry);
                    long writtenBytes;
                    using (var output = OpenWriteFast(target))
                    {
                        // Do not trust the encrypted entry header: a forged zero size could
                        // otherwise let an unbounded entry slip through, so the limit is checked
                        // on the bytes as they are written.
                        CopyWithProgress(input, output, buffer, entrySize, bytesDone, totalBytes, entryPath, progress, ct, MaxEntryBytes);
                        output.Flush();
                        // The stream length after Flush is the true extracted size, used below
                        // when the header claimed zero.
                        writtenBytes = output.Length;
                    }

                    var afterExtract = bytesDone + writtenBytes;
                    progress?.Report(new ArchiveProgress(Math.Clamp(afterExtract / (double)totalBytes, 0, 1), "Virus scan · " + entryPath, afterExtract, totalBytes));

                    // Final gate before any file leaves the quarantine folder.
                    var scan = PelnoTroVirusScanner.ScanFile(target);
                    if (scan.IsThreat)
                    {
                        throw new InvalidDataException("PelnoTro Virus Scan blocked " + scan.FileName + ": " + scan.Reason);
                    }

                    // Example: a header size of 0 with 10,000 bytes written advances bytesDone by
                    // 10,000.
                    bytesDone += entrySize > 0 ? entrySize : writtenBytes;
                }

                // Reached only after every entry passed; files with the same relative path in
                // destDir are overwritten.
                MergeDirectory(quarantine, destDir);
                progress?.Report(new ArchiveProgress(1, "Done", totalBytes, totalBytes));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                // Runs on success too, when only the emptied folder tree remains after the merge.
                TryDeleteDirectory(quarantine);
            }
        }, ct);
    }

    /// <summary>
    /// Judges the archive from headers alone, before any byte is written. The running total uses
    /// checked arithmetic, so an overflow throws OverflowException instead of wrapping below the
    /// limit.
    /// </summary>
    private static void ValidateArchive(IReadOnlyList<ZipEntry> files)
    {
        if (files.Count > MaxArchiveEntries)
            throw new InvalidDataException($"Blocked archive with {files.Count:N0} files (limit {MaxArchiveEntries:N0}).");

        long totalSize = 0;
        foreach (var file in files)
        {
            if (file.Size > MaxEntryBytes)
                throw new InvalidDataException("Blocked oversized archive entry: " + file.Name);
            if (file.Size > 0)
            {
                totalSize = checked(totalSize + file.Size);
                if (totalSize > MaxArchiveBytes)
                    throw new InvalidDataException("Blocked archive with an unsafe expanded size.");
            }
            // The ratio test applies only above 1 GiB. A 2 GiB entry from 100 KB compressed is
            // about 21,000:1 and is blocked, while a 500 MB entry passes at any ratio.
            if (file.Size > 1024L * 1024 * 1024 && file.CompressedSize > 0 && file.Size / (double)file.CompressedSize > 10_000)
                throw new InvalidDataException("Blocked probable ZIP bomb: " + file.Name);
        }
    }

    private static void ValidateEntryName(string? name)
    {
        // Rooted paths, any colon and embedded NUL characters are rejected outright.
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name) || name.Contains(':') || name.Contains('\0'))
            throw new InvalidDataException("Blocked unsafe archive path: " + name);

        var normalized = name.Replace('\\', '/');
        // Empty segments such as those in "a//b" are dropped, and only exact "." or ".." segments
        // are rejected, so a name like "..a" passes.
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part == "." || part == ".."))
            throw new InvalidDataException("Blocked unsafe archive path: " + name);
    }

    private static void EnsureFreeSpace(string path, long expandedBytes)
    {
        // A non-positive estimate or a path without a root skips the check entirely.
        if (expandedBytes <= 0) return;
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return;
        var available = new DriveInfo(root).AvailableFreeSpace;
        if (expandedBytes > available)
            throw new IOException($"Not enough free disk space. Archive needs about {expandedBytes / 1_073_741_824.0:0.##} GB.");
    }

    private static bool IsSymbolicLink(ZipEntry entry)
    {
        // For archives made on Unix, the upper 16 bits of the external attributes hold the POSIX
        // mode. Masking the file-type bits and comparing with 0xA000 identifies a symbolic link.
        var mode = (entry.ExternalFileAttributes >> 16) & 0xF000;
        return mode == 0xA000;
    }

    /// <summary>
    /// Directories are recreated first so empty folders survive, then each file is moved with
    /// overwrite.
    /// </summary>
    private static void MergeDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            File.Move(file, target, true);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { /* temp cleanup is best-effort */ }
    }

    /// <summary>
    /// Returns whether any file entry uses classic or AES encryption. A ZipException while opening
    /// counts as encrypted, and any other failure, such as a missing file, counts as not encrypted.
    /// </summary>
    public static bool IsEncrypted(string zipPath)
    {
        try
        {
            using var zip = new ZipFile(OpenReadFast(zipPath));
            return zip.Cast<ZipEntry>().Any(e => e.IsFile && (e.IsCrypted || e.AESKeySize > 0));
        }
        catch (ZipException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the failure means "wrong / missing password" rather than a corrupt file.</summary>
    public static bool IsPasswordError(Exception ex)
    {
        // SharpZipLib reports different messages depending on how far the decrypt got:
        // "Password is required for AES Encryption", "Invalid password for AES",
        // "The compressed data is corrupt (probably an incorrect password supplied)".
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // Every exception in the inner chain is searched, case-insensitively, so any message
            // containing "password" or "decrypt" qualifies.
            if (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase)) return true;
            if (e.Message.Contains("decrypt", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Lazily expands folders recursively and passes plain files through, dropping skippable ones;
    /// paths that are neither are ignored.
    /// </summary>
    public static IEnumerable<string> EnumerateAnyFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    if (!IsSkippable(file)) yield return file;
                continue;
            }
            if (File.Exists(path))
            {
                if (!IsSkippable(path)) yield return path;
            }
        }
    }

    /// <summary>
    /// Copies chunk by chunk. Before each write it checks cancellation and maxBytes, so an
    /// oversized entry never gets its excess chunk onto disk. Progress reports are throttled.
    /// </summary>
    private static void CopyWithProgress(
        Stream input,
        Stream output,
        byte[] buffer,
        long entrySize,
        long bytesBefore,
        long bytesTotal,
        string name,
        IProgress<ArchiveProgress>? progress,
        CancellationToken ct,
        long maxBytes = long.MaxValue)
    {
        int chunk = Math.Min(buffer.Length, IoBufferBytes);
        long lastWorked = 0;
        long lastReportTick = 0;
        const long ReportBytes = 4 * 1024 * 1024;
        const long ReportMinTicks = 100;
        long entryWritten = 0;

        int read;
        while ((read = input.Read(buffer, 0, chunk)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Stops before the chunk that would pass maxBytes reaches the disk.
            if (entryWritten + read > maxBytes)
                throw new InvalidDataException("Blocked oversized archive entry: " + name);
            output.Write(buffer, 0, read);
            entryWritten += read;
            long now = Environment.TickCount64;
            // The final chunk is only recognisable when the expected size is known and positive.
            bool finalChunk = entrySize > 0 && entryWritten >= entrySize;
            bool firstChunk = entryWritten <= chunk;
            bool dueBytes = entryWritten - lastWorked >= ReportBytes;
            bool dueTime = now - lastReportTick >= ReportMinTicks;
            // A report is sent on the first chunk, the chunk reaching entrySize, every 4 MB since
            // the last report, or after 100 ms. With fast 1 MB reads, reports land at 1 MB, then 5
            // MB, then 9 MB.
            if (!finalChunk && !firstChunk && !dueBytes && !dueTime)
                continue;
            lastWorked = entryWritten;
            lastReportTick = now;
            long worked = bytesBefore + entryWritten;
            if (progress != null)
            {
                // The fraction is clamped because actual bytes can exceed a header-based total.
                progress.Report(new ArchiveProgress(
                    Math.Clamp(worked / (double)Math.Max(1, bytesTotal), 0, 1),
                    name,
                    worked,
                    bytesTotal));
            }
        }
    }

    /// <summary>Game archives, already-compressed media — DEFLATE wastes CPU and produces larger files.</summary>
    private static bool ShouldStore(string path, long size)
    {
        // Empty files are stored, since there is nothing to compress.
        if (size <= 0) return true;

        var ext = Path.GetExtension(path);
        // The length test excludes a bare "." extension, which Path.GetExtension can return.
        if (ext.Length > 1 && IsStoredExtension(ext))
            return true;

        // Files not matched by extension fall back to sampling their content.
        return LooksHighEntropy(path);
    }

    private static bool IsStoredExtension(ReadOnlySpan<char> ext) =>
        ext.Equals(".big", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".mix", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".pak", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".vpk", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".piczip", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".rar", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".gz", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".bz2", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".xz", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".zst", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".avif", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".aac", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".flac", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".wmv", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computes the Shannon entropy, in bits per byte, of up to the first 64 KB. A result of 7.2 or
    /// more means the file is stored. For example, 128 byte values equally frequent give exactly 7
    /// bits, so that file is deflated. Samples under 512 bytes and any I/O error return false.
    /// </summary>
    private static bool LooksHighEntropy(string path)
    {
        try
        {
            using var fs = OpenReadFast(path);
            // The cast cannot overflow because the value is at most 64 KB.
            int sample = (int)Math.Min(64 * 1024L, fs.Length);
            if (sample < 512)
                return false;

            // The pool may return a larger array, but only sample bytes are read into it.
            var buffer = ArrayPool<byte>.Shared.Rent(sample);
            try
            {
                int read = fs.Read(buffer, 0, sample);
                if (read < 512) return false;
                Span<int> counts = stackalloc int[256];
                for (int i = 0; i < read; i++)
                    counts[buffer[i]]++;

                double entropy = 0;
                double inv = 1.0 / read;
                for (int i = 0; i < 256; i++)
                {
                    if (counts[i] == 0) continue;
                    double p = counts[i] * inv;
                    entropy -= p * Math.Log2(p);
                }
                return entropy >= 7.2;
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
        catch
        {
            return false;
        }
    }

    // 1 MB buffers + SequentialScan hint.
    private static FileStream OpenReadFast(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IoBufferBytes, FileOptions.SequentialScan);

    // 1 MB buffers + SequentialScan hint.
    private static FileStream OpenWriteFast(string path) =>
        new(path, FileMode.Create, FileAccess.Write, FileShare.Read, IoBufferBytes, FileOptions.SequentialScan);

    /// <summary>
    /// Names beginning with a dot and the listed extensions are excluded when inputs are
    /// enumerated.
    /// </summary>
    private static bool IsSkippable(string path)
    {
        var name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(name) || name.StartsWith('.')) return true;
        return Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".exe" or ".dll" or ".pdb" or ".tmp" or ".lnk" or ".piczip";
    }

    /// <summary>
    /// Normalises separators, trims slashes, substitutes "file" for a blank name, then appends -2,
    /// -3 and so on before the extension until the name is unused. For example, "doc.txt" three
    /// times yields doc.txt, doc-2.txt and doc-3.txt.
    /// </summary>
    private static string MakeUniqueEntryName(string entryName, HashSet<string> used)
    {
        entryName = entryName.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(entryName))
            entryName = "file";

        var candidate = entryName;
        int n = 1;
        while (!used.Add(candidate))
        {
            // The stem is taken from the unsuffixed name on each pass, so suffixes never stack.
            var stem = Path.ChangeExtension(entryName, null);
            var ext = Path.GetExtension(entryName);
            candidate = $"{stem}-{++n}{ext}";
        }

        return candidate;
    }
}
