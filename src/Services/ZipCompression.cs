/*
 * Maps a compression kind to a deflate level and turns an ArchiveCreateResult into a one-line
 * summary using 1024-based byte units.
 */
namespace PelnoTro.Desktop.Services;

public static class ZipCompression
{
    /// <summary>
    /// Balanced, and any value not listed, falls back to level 6.
    /// </summary>
    public static int DeflateLevel(ZipCompressionKind kind) => kind switch
    {
        ZipCompressionKind.Store => 0,
        ZipCompressionKind.Fast => 1,
        ZipCompressionKind.Maximum => 9,
        _ => 6,
    };

    public static string FormatBytes(long n)
    {
        // Each unit is 1024 times the last, so 1536 gives "1.5 KB".
        if (n < 1024) return $"{n} B";
        if (n < 1024 * 1024) return $"{n / 1024.0:0.#} KB";
        if (n < 1024L * 1024 * 1024) return $"{n / (1024.0 * 1024):0.#} MB";
        return $"{n / (1024.0 * 1024 * 1024):0.##} GB";
    }

    public static string FormatResult(ArchiveCreateResult r)
    {
        var files = r.FileCount == 1 ? "1 file" : $"{r.FileCount} files";
        if (r.BytesIn <= 0) return "Saved " + files + ".";
        // When the output is not smaller than the input, it shows "already compact" instead of a
        // percentage.
        if (r.SavedBytes <= 0)
            return $"{files} · {FormatBytes(r.BytesIn)} → {FormatBytes(r.BytesOut)} · already compact";
        return $"{files} · {FormatBytes(r.BytesIn)} → {FormatBytes(r.BytesOut)} · saved {FormatBytes(r.SavedBytes)} ({r.SavedPercent}%)";
    }
}
