/*
 * Drives LocalArchiveService against real files in a temp folder. CreateZipAsync packs (source,
 * entry name) pairs with an optional password, ExtractZipAsync unpacks into a destination, and
 * IsEncrypted and IsPasswordError classify archives and failures. Every refused archive must leave
 * the destination missing or empty and no quarantine folder behind. EnumerateAnyFiles is checked
 * for which files it keeps while walking folders.
 */
using ICSharpCode.SharpZipLib.Zip;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop.Tests;

public class LocalArchiveServiceTests : IDisposable
{
    // Built in two halves so no single line of the test source is the signature itself.
    internal static readonly string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private string PathOf(string name) => Path.Combine(_dir.Path, name);

    /// <summary>
    /// Every archive in a test goes to the same out.piczip, with no progress reporter.
    /// </summary>
    private async Task<string> CreateAsync(string password, params (string Source, string Entry)[] files)
    {
        var zip = PathOf("out.piczip");
        await LocalArchiveService.CreateZipAsync(files, zip, password, null, CancellationToken.None);
        return zip;
    }

    [Fact]
    public async Task Password_archive_round_trips_the_same_bytes()
    {
        var source = _dir.File("in/photo.txt", "hello piczip");
        var zip = await CreateAsync("s3cret", (source, "photo.txt"));
        var reports = new List<ArchiveProgress>();

        Assert.True(LocalArchiveService.IsEncrypted(zip));
        await LocalArchiveService.ExtractZipAsync(zip, PathOf("dest"), "s3cret", new SyncProgress<ArchiveProgress>(reports), CancellationToken.None);

        Assert.Equal("hello piczip", File.ReadAllText(PathOf("dest/photo.txt")));
        // SyncProgress records each report as it is made, so the last one is known once extraction
        // returns, and it must be exactly 1.
        Assert.Equal(1, reports[^1].Fraction);
    }

    [Fact]
    public async Task Archive_without_password_is_plain_and_keeps_both_files_of_one_name()
    {
        var first = _dir.File("a/same.txt", "one");
        var second = _dir.File("b/same.txt", "two");
        // An empty password gives an unencrypted archive, and the second entry named same.txt
        // comes out as same-2.txt, with the suffix placed before the extension.
        var zip = await CreateAsync("", (first, "same.txt"), (second, "same.txt"));

        Assert.False(LocalArchiveService.IsEncrypted(zip));
        await LocalArchiveService.ExtractZipAsync(zip, PathOf("dest"), null, null, CancellationToken.None);

        Assert.Equal("one", File.ReadAllText(PathOf("dest/same.txt")));
        Assert.Equal("two", File.ReadAllText(PathOf("dest/same-2.txt")));
    }

    [Fact]
    public async Task Wrong_password_is_a_password_error_and_writes_nothing()
    {
        var zip = await CreateAsync("right", (_dir.File("in/a.txt", "secret data"), "a.txt"));

        var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            LocalArchiveService.ExtractZipAsync(zip, PathOf("dest"), "wrong", null, CancellationToken.None));

        // The exception type is not fixed here; only IsPasswordError has to recognise it, which
        // ArchiveWindow relies on to ask for the password again.
        Assert.True(LocalArchiveService.IsPasswordError(ex));
        AssertNothingExtracted();
    }

    /// <summary>
    /// The first case names an entry that climbs out of the destination but has harmless content.
    /// The second has a plain name but the EICAR test signature as content. Both must fail with
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("../x.txt", "harmless")]
    [InlineData("x.txt", null)]
    public async Task Unsafe_path_or_threat_is_refused_and_leaves_nothing(string entryName, string? text)
    {
        var zip = PathOf("bad.zip");
        // The archive is written with ZipOutputStream rather than CreateZipAsync, so the test sets
        // the raw entry name and bytes itself.
        using (var output = new ZipOutputStream(File.Create(zip)))
        {
            output.PutNextEntry(new ZipEntry(entryName));
            // A null text selects the EICAR string as content.
            var bytes = System.Text.Encoding.ASCII.GetBytes(text ?? Eicar);
            output.Write(bytes, 0, bytes.Length);
        }

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LocalArchiveService.ExtractZipAsync(zip, PathOf("dest"), null, null, CancellationToken.None));

        AssertNothingExtracted();
    }

    [Fact]
    public void EnumerateAnyFiles_walks_folders_and_leaves_out_dot_files_and_skipped_extensions()
    {
        var kept = _dir.File("pack/sub/photo.jpg", "x");
        var note = _dir.File("pack/note.txt", "x");
        _dir.File("pack/.hidden", "x");
        _dir.File("pack/tool.exe", "x");
        _dir.File("pack/old.PICZIP", "x");

        // The explicitly named tool.exe is left out as well, so the filters apply to named files
        // and not only inside folders; old.PICZIP shows the extension match ignores case. The
        // comparison ignores order.
        var files = LocalArchiveService.EnumerateAnyFiles(new[] { PathOf("pack"), PathOf("pack/tool.exe") }).ToList();

        Assert.Equal(new[] { kept, note }.Order(), files.Order());
    }

    private void AssertNothingExtracted()
    {
        // Passes when the destination was never created or is empty.
        Assert.False(Directory.Exists(PathOf("dest")) && Directory.EnumerateFileSystemEntries(PathOf("dest")).Any());
        // Quarantine folders are looked for beside the destination, in the test's temp folder.
        Assert.Empty(Directory.GetDirectories(_dir.Path, ".pelnotro-quarantine-*"));
    }
}
