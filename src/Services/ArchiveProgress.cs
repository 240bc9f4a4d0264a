namespace PelnoTro.Desktop.Services;

/// <summary>
/// One progress report: Fraction runs from 0 to 1; Name is the entry, file or phase being worked on.
/// </summary>
public sealed record ArchiveProgress(double Fraction, string Name, long BytesDone, long BytesTotal);
