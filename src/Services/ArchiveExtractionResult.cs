/*
 * Reports where an archive was extracted, whether it was scanned, and its scan results and
 * quarantined items.
 */
using System.Collections.Generic;

namespace PelnoTro.Desktop.Services
{
    public sealed record ArchiveExtractionResult(string Destination, bool WasScanned,
                                                 IReadOnlyList<VirusScanResult> ScanResults,
                                                 IReadOnlyList<QuarantineItem> Quarantined);
}
