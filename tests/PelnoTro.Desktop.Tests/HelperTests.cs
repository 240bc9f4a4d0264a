/*
 * Checks the exact text two formatting helpers give: an archive size summary and a remaining-time
 * estimate.
 */
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop.Tests;

public class HelperTests
{
    [Fact]
    public void ZipCompression_FormatResult_shows_sizes_and_saving()
    {
        // Packing 1024 bytes to 256 saves 768 bytes, and 768/1024 is 75%; 1024 bytes is shown as 1
        // KB while 256 stays in bytes.
        Assert.Equal("2 files · 1 KB → 256 B · saved 768 B (75%)",
            ZipCompression.FormatResult(new ArchiveCreateResult(2, 1024, 256, 0, 2)));
    }

    [Fact]
    public void ProgressEta_Format_drops_seconds_past_an_hour()
    {
        // 3725 seconds is 1 hour 2 minutes 5 seconds, and past an hour the 5 seconds are dropped;
        // 125 seconds is under an hour, so both minutes and seconds show.
        Assert.Equal("1 hr 2 min remaining", ProgressEta.Format(TimeSpan.FromSeconds(3725)));
        Assert.Equal("2 min 5 sec remaining", ProgressEta.Format(TimeSpan.FromSeconds(125)));
    }
}
