/*
 * Copies the running executable into a per-user apps folder, creates a Start Menu shortcut to that
 * copy, registers it through PicZipAssociation.Ensure and then tries to pin the shortcut to the
 * taskbar. InstallCurrentApp derives every path from the running file's name, while CreateShortcut
 * and TryInvokePin reach Windows shell COM objects by late binding. When pinning does not happen,
 * Explorer opens on the shortcut folder so the user can pin by hand. Exceptions from the install
 * steps become a failure result rather than escaping.
 */
using System.Diagnostics;
using System.IO;

namespace PelnoTro.Desktop.Services;

public static class TaskbarIntegration
{
    public static TaskbarInstallResult InstallCurrentApp()
    {
        var sourcePath = Environment.ProcessPath;
        // ProcessPath can be null, so a missing path and a vanished file both give a result with
        // both flags false.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return new TaskbarInstallResult(false, false, "Could not locate the running PelnoTro app.");

        var currentName = Path.GetFileNameWithoutExtension(sourcePath);
        // Both the "PelnoTro-Zip" and "PelnoTro-Archive" file names install as the Zip edition under
        // one fixed exe name, so reinstalling overwrites the same copy.
        var zipEdition = currentName.Equals("PelnoTro-Zip", StringComparison.OrdinalIgnoreCase) ||
                         currentName.Equals("PelnoTro-Archive", StringComparison.OrdinalIgnoreCase);
        // For example, "pelnotro-archive.exe" matches case-insensitively, giving "PelnoTro Zip"
        // and "PelnoTro-Zip.exe", while any other name gives the Desktop edition.
        var shortcutName = zipEdition ? "PelnoTro Zip" : "PelnoTro Desktop";
        var installedExeName = zipEdition ? "PelnoTro-Zip.exe" : "PelnoTro-Desktop.exe";

        var appsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelnoTro", "Apps");

        var installedExe = Path.Combine(appsDir, installedExeName);

        var startMenuProgram = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "PelnoTro");

        var shortcutPath = Path.Combine(startMenuProgram, shortcutName + ".lnk");

        try
        {
            // Both folders must exist before the copy and the shortcut save, and CreateDirectory
            // does nothing when a folder already exists.
            Directory.CreateDirectory(appsDir);
            Directory.CreateDirectory(startMenuProgram);

            // Copy the exact edition being used.
            if (!Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(installedExe), StringComparison.OrdinalIgnoreCase))
                File.Copy(sourcePath, installedExe, overwrite: true);

            // The shortcut and the association target the installed copy, not the source path, and
            // the copy is skipped when the app already runs from that copy.
            CreateShortcut(shortcutPath, installedExe, shortcutName);
            PicZipAssociation.Ensure(installedExe);

            // TryInvokePin returns false on its own errors, so only a failing Explorer launch can
            // reach the catch below.
            var pinned = TryInvokePin(shortcutPath);
            if (!pinned)
            {
                // Windows may not allow automatic pinning in this PC. Leave a clear one-click path
                // by opening the user's pinnable shortcut folder.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{startMenuProgram}\"")
                {
                    UseShellExecute = true
                });
            }

            // The first flag reports the install, the second whether the pin verb was invoked.
            return new TaskbarInstallResult(true, pinned,
                pinned
                    ? $"{shortcutName} was installed and Windows was asked to pin it to the taskbar."
                    : $"{shortcutName} was installed. Windows blocks automatic taskbar pinning on this PC, " +
                      $"so the shortcut folder was opened. Right-click {shortcutName} and choose “Pin to taskbar”.");
        }
        catch (Exception ex)
        {
            return new TaskbarInstallResult(false, false, "Could not install the taskbar shortcut: " + ex.Message);
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string description)
    {
        // A null ProgID lookup throws, so the caller's catch turns it into a failure result.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcut service is unavailable.");
        var shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Windows shortcut service could not start.");
        dynamic sh = shell;
        // Nothing is written to disk until Save is called.
        dynamic lnk = sh.CreateShortcut(shortcutPath);
        lnk.TargetPath = targetPath;
        lnk.WorkingDirectory = Path.GetDirectoryName(targetPath);
        lnk.Description = description;
        // The ",0" suffix selects the first icon resource in the executable.
        lnk.IconLocation = targetPath + ",0";
        lnk.Save();
    }

    private static bool TryInvokePin(string shortcutPath)
    {
        try
        {
            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
            if (shellAppType is null)
                return false;

            var shellApp = Activator.CreateInstance(shellAppType);
            dynamic shell = shellApp;
            dynamic folder = shell.NameSpace(Path.GetDirectoryName(shortcutPath));
            dynamic item = folder.ParseName(Path.GetFileName(shortcutPath));
            foreach (var verbObject in (System.Collections.IEnumerable)item.Verbs())
            {
                dynamic verb = verbObject;
                // Accelerator markers are stripped, so "Pin to tas&kbar" becomes "Pin to taskbar",
                // and only a verb whose text then matches ignoring case is invoked.
                var name = ((string)verb.Name).Replace("&", "").Trim();
                if (name.Equals("Pin to taskbar", StringComparison.OrdinalIgnoreCase))
                {
                    // The first match is invoked; true means the verb ran, not that Windows
                    // confirmed the pin.
                    verb.DoIt();
                    return true;
                }
            }
        }
        catch
        {
            // Some Windows shells block pin verbs entirely. The fallback explorer window still helps.
        }
        // Reached when the shell type is missing, no verb matched, or any step threw.
        return false;
    }
}
