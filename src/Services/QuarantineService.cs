/*
 * Moves flagged files into a per-user quarantine folder and back out again. Quarantine copies a
 * file behind a fixed ASCII header into an id-named .pvq payload, writes a JSON sidecar describing
 * it, then deletes the source. List reads those sidecars, Restore checks and strips the header
 * into a free path before removing both files, and Delete just drops them. Every entry point
 * except Delete first calls EnsureFolder, and payload and sidecar share one GUID id, so either
 * path can be rebuilt from the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PelnoTro.Desktop.Services
{
    /// <summary>
    /// Serialized as-is into the JSON sidecar; Length is the source size without the header, or 0
    /// if the file did not exist when the item was built.
    /// </summary>
    public sealed record QuarantineItem(
        string Id,
        string OriginalPath,
        string FileName,
        string? SourceArchive,
        DateTime QuarantinedUtc,
        VirusVerdict Verdict,
        int Score,
        IReadOnlyList<string> Reasons,
        string Sha256,
        long Length);

    /// <summary>
    /// Stores failed scan candidates outside any payload tree as harmless
    /// marked bytes. Restore is always explicit.
    /// </summary>
    public static class QuarantineService
    {
        public static string FolderPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoTro", "Quarantine");

        /// <summary>
        /// Written before the copied bytes of every payload; Restore reads exactly this many bytes
        /// back and refuses the payload unless they match.
        /// </summary>
        static readonly byte[] Header = Encoding.ASCII.GetBytes("PELNOTRO-QUARANTINE-V1\r\n");
        static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public static QuarantineItem Quarantine(string filePath, VirusScanResult finding,
                                                string? sourceArchive = null,
                                                string? originalPath = null)
        {
            EnsureFolder();
            // A fresh GUID in N format names both files, so the CreateNew below only fails on a
            // real collision instead of overwriting.
            var id = Guid.NewGuid().ToString("N");
            var payloadPath = PayloadPath(id);
            var metadataPath = MetadataPath(id);
            var info = new FileInfo(filePath);
            var item = new QuarantineItem(
                id, originalPath ?? filePath, Path.GetFileName(filePath), sourceArchive,
                DateTime.UtcNow, finding.Verdict, finding.Score, finding.Reasons,
                finding.Sha256, info.Exists ? info.Length : 0);

            // Any failure, including the final delete of the source, removes both quarantine files
            // and rethrows, so the original stays put and no half entry remains.
            try
            {
                using (var destination = new FileStream(payloadPath, FileMode.CreateNew,
                                                        FileAccess.Write, FileShare.None))
                {
                    destination.Write(Header);
                    using var source = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                                      FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
                    source.CopyTo(destination, 1024 * 1024);
                    destination.Flush(true);
                }
                // The sidecar is written only after the payload is flushed, and the source is
                // deleted last.
                File.WriteAllText(metadataPath, JsonSerializer.Serialize(item, JsonOptions), Encoding.UTF8);
                File.Delete(filePath);
                return item;
            }
            catch
            {
                TryDelete(payloadPath);
                TryDelete(metadataPath);
                throw;
            }
        }

        public static IReadOnlyList<QuarantineItem> List()
        {
            EnsureFolder();
            var items = new List<QuarantineItem>();
            // Metadata is authoritative for display. A missing or unreadable
            // file is deliberately ignored; the payload is never deserialized or
            // interpreted as code on this read path.
            foreach (var metadata in Directory.EnumerateFiles(FolderPath, "*.json"))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(metadata));
                    // Sidecars whose payload is gone are skipped, so an item is listed only when
                    // both files exist.
                    if (item is not null && File.Exists(PayloadPath(item.Id))) items.Add(item);
                }
                catch { }
            }
            return items.OrderByDescending(i => i.QuarantinedUtc).ToArray();
        }

        public static string Restore(QuarantineItem item)
        {
            EnsureFolder();
            var payloadPath = PayloadPath(item.Id);
            if (!File.Exists(payloadPath)) throw new FileNotFoundException("Quarantined payload is missing.", payloadPath);

            var target = AvailableRestorePath(item.OriginalPath);
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var source = File.OpenRead(payloadPath))
            {
                var header = new byte[Header.Length];
                // ReadExactly throws if the payload is shorter than the header, and a wrong header
                // is rejected before any target file is created.
                source.ReadExactly(header);
                if (!header.AsSpan().SequenceEqual(Header))
                    throw new InvalidDataException("Quarantine payload header is invalid.");
                // CreateNew never overwrites: if another file takes the chosen name after
                // AvailableRestorePath checked it, this throws and the quarantine entry is kept.
                using var destination = new FileStream(target, FileMode.CreateNew,
                                                       FileAccess.Write, FileShare.None,
                                                       1024 * 1024, FileOptions.SequentialScan);
                source.CopyTo(destination, 1024 * 1024);
                destination.Flush(true);
            }
            // Remove bytes only after the recovered file is complete.
            Delete(item);
            return target;
        }

        public static void Delete(QuarantineItem item)
        {
            TryDelete(PayloadPath(item.Id));
            TryDelete(MetadataPath(item.Id));
        }

        static void EnsureFolder()
        {
            Directory.CreateDirectory(FolderPath);
            // Grants only the current user full control over the folder and everything created in
            // it, with inherited permissions turned off and not copied; any failure here is
            // ignored because the folder itself already exists.
            try
            {
                var user = WindowsIdentity.GetCurrent().User;
                if (user is null) return;
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(
                    user, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(FolderPath).SetAccessControl(security);
                File.SetAttributes(FolderPath, File.GetAttributes(FolderPath) | FileAttributes.Hidden);
            }
            catch { }
        }

        static string AvailableRestorePath(string original)
        {
            // A free original path is used as is; otherwise numbered names are tried, so with
            // C:\data\report.pdf taken the first candidate is C:\data\report.restored-1.pdf,
            // giving up after 9,999 tries.
            if (!File.Exists(original)) return original;
            var dir = Path.GetDirectoryName(original) ?? FolderPath;
            var name = Path.GetFileNameWithoutExtension(original);
            var ext = Path.GetExtension(original);
            for (var i = 1; i < 10_000; i++)
            {
                var candidate = Path.Combine(dir, $"{name}.restored-{i}{ext}");
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("Could not choose a safe restore filename.");
        }

        static string PayloadPath(string id) => Path.Combine(FolderPath, id + ".pvq");
        static string MetadataPath(string id) => Path.Combine(FolderPath, id + ".json");

        /// <summary>
        /// Best effort: errors are swallowed, so Delete and the cleanup in Quarantine never fail
        /// here.
        /// </summary>
        static void TryDelete(string path) { try { File.Delete(path); } catch { } }
    }
}
