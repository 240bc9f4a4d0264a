/*
 * Holds the totals from building an archive, with savings derived from them.
 */
namespace PelnoTro.Desktop.Services;

public sealed record ArchiveCreateResult(
    int FileCount,
    long BytesIn,
    long BytesOut,
    int StoredFiles,
    int DeflatedFiles)
{
    public long SavedBytes => BytesIn - BytesOut;

    /// <summary>
    /// Example: 1000 bytes in and 400 out gives 60; zero input gives 0.
    /// </summary>
    public int SavedPercent =>
        BytesIn <= 0 ? 0 : (int)Math.Clamp(Math.Round((1 - BytesOut / (double)BytesIn) * 100), -999, 100);
}
