/*
 * Checks PelnoTroVirusScanner on hand-made files. ScanFile must give a reason for the EICAR
 * signature, for an encoded PowerShell command in a script, and for executable content behind an
 * image extension, and must pass ordinary text. ScanFilesAsync must return the first threat in the
 * list.
 */
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop.Tests;

public class PelnoTroVirusScannerTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void ScanFile_finds_eicar_encoded_powershell_and_disguised_executable_and_passes_plain_text()
    {
        // The signature still matches after a prefix, so it is not only looked for at the first
        // byte.
        var eicar = _dir.File("readme.txt", "prefix " + LocalArchiveServiceTests.Eicar);
        var script = _dir.File("setup.ps1", "powershell.exe -EncodedCommand SQBFAFgA");
        var pe = Path.Combine(_dir.Path, "photo.jpg");
        // A minimal PE layout in 0x80 bytes: "MZ" at offset 0, the header offset at 0x3C holding
        // 0x40, and "PE\0\0" at 0x40; the rest stays zero.
        var bytes = new byte[0x80];
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        bytes[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(bytes.AsSpan(0x40));
        File.WriteAllBytes(pe, bytes);
        // The same command in a .txt file is not a threat, so the PowerShell rule depends on the
        // file being a script.
        var plain = _dir.File("notes.txt", "powershell -encodedcommand is only dangerous in a script");

        Assert.Equal("EICAR antivirus test signature", PelnoTroVirusScanner.ScanFile(eicar).Reason);
        Assert.Equal("encoded PowerShell command", PelnoTroVirusScanner.ScanFile(script).Reason);
        Assert.Equal("executable content disguised as .jpg", PelnoTroVirusScanner.ScanFile(pe).Reason);
        Assert.False(PelnoTroVirusScanner.ScanFile(plain).IsThreat);
    }

    [Fact]
    public async Task ScanFilesAsync_returns_the_first_threat()
    {
        var files = new[]
        {
            _dir.File("a.txt", "clean"),
            _dir.File("b.txt", LocalArchiveServiceTests.Eicar),
            _dir.File("c.ps1", "powershell -encodedcommand AAAA"),
        };

        // b.txt is the first threat in list order; c.ps1 is also a threat but must not be the one
        // returned. A null progress means no reporter.
        var result = await PelnoTroVirusScanner.ScanFilesAsync(files, null, CancellationToken.None);

        Assert.Equal("b.txt", result?.FileName);
    }
}
