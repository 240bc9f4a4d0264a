/*
 * Points HOME and XDG_CONFIG_HOME at a temp folder for each test, so SettingsStore reads and
 * writes there, and puts the earlier values back on Dispose. One test saves settings and loads
 * them back field by field. The other writes broken JSON and expects defaults.
 */
using PelnoTro.Desktop.Models;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop.Tests;

public class SettingsStoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Read before the constructor changes them; a null here removes the variable again on Dispose.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsStoreTests()
    {
        Environment.SetEnvironmentVariable("HOME", _dir.Path);
        // GetFolderPath gives an empty path for a config folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir.Path, "config")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        _dir.Dispose();
    }

    [Fact]
    public void Save_then_Load_round_trips_the_values()
    {
        SettingsStore.Save(new AppSettings
        {
            ApiBaseUrl = "http://127.0.0.1:5080",
            ApiToken = "tok",
            Username = "demo",
            CopyFormat = "markdown",
            UploadPrivate = true,
            WatchFolderEnabled = true,
            WatchFolderPath = "/pics",
            MaxParallelUploads = 5,
        });

        var loaded = SettingsStore.Load();

        // Shows the settings file was written under the temp home rather than the real profile.
        Assert.StartsWith(_dir.Path, SettingsStore.PathFile);
        Assert.Equal(("http://127.0.0.1:5080", "tok", "demo", "markdown"),
            (loaded.ApiBaseUrl, loaded.ApiToken, loaded.Username, loaded.CopyFormat));
        Assert.Equal((true, true, "/pics", 5),
            (loaded.UploadPrivate, loaded.WatchFolderEnabled, loaded.WatchFolderPath, loaded.MaxParallelUploads));
    }

    [Fact]
    public void Corrupt_file_loads_defaults()
    {
        // The folder must exist before the broken file can be written into it.
        Directory.CreateDirectory(SettingsStore.Dir);
        File.WriteAllText(SettingsStore.PathFile, "{ not json");

        var loaded = SettingsStore.Load();

        Assert.Equal(new AppSettings().ApiBaseUrl, loaded.ApiBaseUrl);
        // The unreadable file falls back to defaults, here 3 parallel uploads.
        Assert.Equal(3, loaded.MaxParallelUploads);
    }
}
