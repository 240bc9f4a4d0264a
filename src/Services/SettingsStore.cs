/*
 * Stores AppSettings as indented JSON in a settings.json file under the user's roaming application
 * data folder. Load never fails and returns defaults instead; Save creates the folder and
 * overwrites the file.
 */
using System.IO;
using System.Text.Json;
using PelnoTro.Desktop.Models;

namespace PelnoTro.Desktop.Services;

public static class SettingsStore
{
    /// <summary>
    /// Resolves under the user's roaming AppData, e.g. ...\AppData\Roaming\PelnoTro\settings.json.
    /// </summary>
    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelnoTro");

    public static string PathFile => Path.Combine(Dir, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Returns new defaults when the file is missing, contains JSON null, or cannot be read or
    /// parsed.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(PathFile)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathFile)) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    /// <summary>
    /// Not wrapped in a try, so write errors reach the caller.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PathFile, JsonSerializer.Serialize(settings, JsonOpts));
    }
}
