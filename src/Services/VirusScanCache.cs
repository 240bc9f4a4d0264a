using System.IO;

namespace PelnoTro.Desktop.Services;

/// <summary>
/// Remembers virus scan results against an exact file identity (size and
/// last write time) so a rescan can skip files that have not changed since
/// the last check.
/// </summary>
public sealed class VirusScanCache
{
    /// <summary>
    /// Keys ignore case but are not normalized, so two spellings of one file are separate entries.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records results for files that still exist on disk.</summary>
    public void Store(IEnumerable<VirusScanResult> results)
    {
        foreach (var result in results)
        {
            // Results for missing files are dropped; a later result for the same path replaces the
            // earlier one.
            if (!File.Exists(result.FullPath)) continue;
            var info = new FileInfo(result.FullPath);
            _entries[result.FullPath] = new CacheEntry(info.Length, info.LastWriteTimeUtc, result);
        }
    }

    /// <summary>True when every path has a cached result for its current size and time.</summary>
    public bool AreCurrent(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // An empty path list counts as current.
            if (!File.Exists(path) || !_entries.TryGetValue(path, out var entry)) return false;
            var info = new FileInfo(path);
            // Size and last write time must both match exactly; any difference means the file
            // needs a rescan.
            if (entry.Length != info.Length || entry.ModifiedUtc != info.LastWriteTimeUtc) return false;
        }

        return true;
    }

    /// <summary>
    /// Cached results for the subset of <paramref name="paths"/> that are still
    /// current. Files that changed or were never scanned are simply absent.
    /// </summary>
    public IReadOnlyList<VirusScanResult> CurrentResults(IEnumerable<string> paths)
    {
        var results = new List<VirusScanResult>();
        foreach (var path in paths)
        {
            if (!File.Exists(path) || !_entries.TryGetValue(path, out var entry)) continue;
            var info = new FileInfo(path);
            if (entry.Length != info.Length || entry.ModifiedUtc != info.LastWriteTimeUtc) continue;
            results.Add(entry.Result);
        }

        return results;
    }

    /// <summary>
    /// Removing a path with no entry does nothing.
    /// </summary>
    public void Invalidate(string path) => _entries.Remove(path);

    private sealed record CacheEntry(long Length, DateTime ModifiedUtc, VirusScanResult Result);
}
