/*
 * Holds the user's preferences as mutable properties with defaults. SettingsStore writes and reads
 * it as JSON, so each property name becomes a key in the saved file.
 */
namespace PelnoTro.Desktop.Models;

public sealed class AppSettings
{
    public string ApiBaseUrl { get; set; } = "https://pelnotro.com";
    public string ApiToken { get; set; } = "";
    public string Username { get; set; } = "";

    public string CopyFormat { get; set; } = "bbcode";

    public bool UploadPrivate { get; set; }
    public string WatchFolderPath { get; set; } = "";
    public bool WatchFolderEnabled { get; set; }

    public int MaxParallelUploads { get; set; } = 3;

    public string Theme { get; set; } = "jarvis";
}
