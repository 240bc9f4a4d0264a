/*
 * Three values for an archive scan choice: cancel, scan, or extract unscanned.
 */
namespace PelnoTro.Desktop;

public enum ArchiveScanChoice
{
    Cancel,
    Scan,
    ExtractUnscanned,
}
