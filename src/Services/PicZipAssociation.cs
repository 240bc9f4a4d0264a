/*
 * Registers the application with the Windows shell for the current user only, writing under HKCU
 * Software\Classes. Ensure picks a launcher, either PelnoTro-Zip.exe beside the running exe or the
 * exe itself with --zip. It copies an icon into local app data and maps .piczip to the ProgId with
 * an open command. It then adds an extract verb for the ProgId, .piczip, .zip and the
 * compressed-folder class, and notifies the shell. Any failure is swallowed.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PelnoTro.Desktop.Services;

/// <summary>Registers <c>.piczip</c> / <c>.zip</c> with the shell so double-click, Open With and <c>--zip</c> calls work.</summary>
public static class PicZipAssociation
{
    public const string Extension = ".piczip";
    public const string ProgId = "PelnoTro.PicZip";
    public const string FriendlyName = "PicZip Archive";
    public const string ExtractVerb = "Extract with PelnoTro Zip";

    /// <summary>
    /// True for .piczip and .zip, ignoring case.
    /// </summary>
    public static bool IsArchive(string path)
    {
        var ext = Path.GetExtension(path);
        return
            ext.Equals(Extension, StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Safe to repeat on every start: CreateSubKey opens existing keys, so each call simply
    /// overwrites the same values.
    /// </summary>
    public static void Ensure(string? exePath = null)
    {
        try
        {
            var exe = exePath ?? Environment.ProcessPath;
            // Without a usable executable path, nothing is registered.
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                return;

            var dir = Path.GetDirectoryName(exe) ?? "";
            var zipExe = Path.Combine(dir, "PelnoTro-Zip.exe");
            // A separate PelnoTro-Zip.exe beside the running exe is preferred. Without it, the main
            // exe is used with a --zip switch.
            var target = File.Exists(zipExe) ? zipExe : exe;

            var openCmd = File.Exists(zipExe) ? $"\"{target}\" \"%1\"" : $"\"{target}\" --zip \"%1\"";
            var extractCmd = File.Exists(zipExe) ? $"\"{target}\" --extract \"%1\"" : $"\"{target}\" --zip --extract \"%1\"";
            var iconForVerb = InstallIcon();
            // Falls back to the launcher's first embedded icon when InstallIcon returned null.
            var icon = !string.IsNullOrEmpty(iconForVerb) ? $"\"{iconForVerb}\",0" : $"\"{target}\",0";

            // Only .piczip is bound to the ProgId; .zip just gains extra extract verbs below and
            // keeps its default handler.
            using (var ext = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Extension}"))
            {
                ext?.SetValue("", ProgId);
                ext?.SetValue("Content Type", "application/x-piczip");
                ext?.SetValue("PerceivedType", "compressed");
            }

            using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
            {
                prog?.SetValue("", FriendlyName);
                using (var iconKey = prog?.CreateSubKey("DefaultIcon"))
                    iconKey?.SetValue("", icon);
                using (var open = prog?.CreateSubKey(@"shell\open\command"))
                    open?.SetValue("", openCmd);
            }

            WriteExtractVerb(@$"Software\Classes\{ProgId}\shell\extract", extractCmd, icon);
            WriteExtractVerb($@"Software\Classes\SystemFileAssociations\{Extension}\shell\PelnoTro.Extract", extractCmd, icon);

            // Explorer lists extract commands on the class / system associations.
            WriteExtractVerb($@"Software\Classes\SystemFileAssociations\.zip\shell\PelnoTro.Extract", extractCmd, icon);
            WriteExtractVerb($@"Software\Classes\CompressedFolder\shell\PelnoTro.Extract", extractCmd, icon);

            // Called only after every key is written, so the shell can pick up the new
            // registrations.
            Native.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Registry quirks (locked profile, AV) must not stop the app from starting.
        }
    }

    /// <summary>
    /// Sets the MUIVerb display text and Icon on the verb key, and stores the command line as the
    /// default value of its command subkey. A null key stops quietly.
    /// </summary>
    private static void WriteExtractVerb(string keyPath, string extractCmd, string iconRef)
    {
        using var shell = Registry.CurrentUser.CreateSubKey(keyPath);
        if (shell is null) return;
        shell.SetValue("MUIVerb", ExtractVerb);
        shell.SetValue("Icon", iconRef);
        using var cmd = shell.CreateSubKey("command");
        if (cmd is null) return;
        cmd.SetValue("", extractCmd);
    }

    /// <summary>
    /// Copies the embedded icon to PelnoTro\piczip.ico under LocalApplicationData on each call,
    /// overwriting any existing copy. If the resource stream is absent, the path is returned
    /// without copying. Any exception returns null.
    /// </summary>
    private static string? InstallIcon()
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoTro");
            Directory.CreateDirectory(folder);
            var iconPath = Path.Combine(folder, "piczip.ico");
            var res = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/pelnotro.ico"));
            if (res?.Stream is not { } stream)
                return iconPath;
            using (stream)
            using (var output = File.Create(iconPath))
                stream.CopyTo(output);
            return iconPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// P/Invoke binding to the shell32 change-notification function used after registration.
    /// </summary>
    private static class Native
    {
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);
    }
}
