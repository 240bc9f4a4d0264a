using System.IO;

namespace PelnoTro.Desktop.Services;

/// <summary>
/// Cleans up PelnoTro's per-user files and launcher shortcuts. Start Menu and
/// Desktop folders live apart from PelnoTro's own AppData, so all of those need
/// an explicit sweep.
/// </summary>
public static class UninstallService
{
    public static string LocalRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoTro");
    public static string RoamingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelnoTro");
    public static string StartMenuRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelnoTro");

    private static readonly string[] ExeNames = ["PelnoTro.exe", "PelnoTro-Desktop.exe", "PelnoTro-Zip.exe", "PelnoTro-Archive.exe"];
    private static readonly string[] ShortcutNames = ["PelnoTro Desktop.lnk", "PelnoTro Zip.lnk", "PelnoTro.lnk"];

    /// <summary>
    /// Everything an uninstall would remove, in a deterministic order. This is
    /// a plan, not a mutation — Run is the only method that touches the disk.
    /// </summary>
    public static IReadOnlyList<string> Plan(string? runningExe = null)
    {
        var targets = new List<string>();
        AddIfExists(targets, LocalRoot);
        AddIfExists(targets, RoamingRoot);
        AddIfExists(targets, StartMenuRoot);

        foreach (var shortcut in DesktopShortcuts()) AddIfExists(targets, shortcut);
        foreach (var cache in ExtractCaches()) AddIfExists(targets, cache);
        // The running exe comes back twice from PortableSiblings, once directly and once from the
        // ExeNames loop; Distinct below keeps a single copy.
        foreach (var sibling in PortableSiblings(runningExe)) AddIfExists(targets, sibling);

        // Parents sort before their children.
        return targets.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A path is deletable only when it lives somewhere PelnoTro owns or is
    /// adjacent to the running binary. Anything else is left untouched no
    /// matter what the plan says.
    /// </summary>
    public static bool IsSafeAppPath(string path, string? runningExe = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return false; }

        // A root counts as under itself, so whole PelnoTro folders are deletable, not only their
        // contents.
        if (IsUnder(full, LocalRoot) || IsUnder(full, RoamingRoot) || IsUnder(full, StartMenuRoot))
        {
            return true;
        }

        // Desktop shortcuts live beside the user's other shortcuts, so the
        // containing folder alone is not enough. Only PelnoTro-named files.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (ShortcutNames.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase)
            && IsUnder(full, desktop))
        {
            return true;
        }

        // An entry under the .NET temp folder qualifies only when its own name starts with PelnoTro.
        var temp = Path.Combine(Path.GetTempPath(), ".net");
        if (IsUnder(full, temp)
            && Path.GetFileName(full).StartsWith("PelnoTro", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Portable copies: exactly the binary running now, or one of the known
        // PelnoTro payloads sitting in the same folder.
        if (IsPelnoTroExeName(Path.GetFileName(full)) || IsPelnoTroReadme(full))
        {
            // Without a running exe PortableSiblings yields nothing, so this branch never approves
            // a portable copy.
            if (PortableSiblings(runningExe).Any(s => s.Equals(full, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    public static UninstallResult Run(string? runningExe = null)
    {
        var removed = new List<string>();
        var scheduled = new List<string>();

        // The Explorer association points back at a binary we are about to
        // remove, so clear it first.
        PicZipAssociation.Remove();

        foreach (var target in Plan(runningExe))
        {
            // Every plan entry is checked again here, so a path outside the owned folders is
            // skipped even if Plan listed it.
            if (!IsSafeAppPath(target, runningExe)) continue;
            // Unpinning must come before deletion because TryUnpin returns early once the shortcut
            // file is gone.
            TryUnpin(target);
            // A child listed after its parent is already gone when reached; TryDelete then returns
            // false, and since the file no longer exists it is neither recorded nor scheduled.
            if (TryDelete(target))
            {
                removed.Add(target);
            }
            else if (File.Exists(target) && IsPelnoTroExeName(Path.GetFileName(target)))
            {
                // The running .exe (and any loaded UI assembly) is locked, so
                // it is removed once this process exits.
                scheduled.Add(target);
            }
        }

        // Each file is validated again against this process's own path before any command is
        // built.
        ScheduleDelete(scheduled);
        return new UninstallResult(removed, scheduled);
    }

    internal static bool IsPelnoTroExeName(string name) =>
        !string.IsNullOrEmpty(name) && ExeNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> DesktopShortcuts()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return ShortcutNames.Select(n => Path.Combine(desktop, n));
    }

    /// <summary>Self-contained runs unpack natives here; harmless to sweep.</summary>
    private static IEnumerable<string> ExtractCaches()
    {
        var dotnetTemp = Path.Combine(Path.GetTempPath(), ".net");
        if (!Directory.Exists(dotnetTemp)) yield break;
        foreach (var dir in Directory.EnumerateDirectories(dotnetTemp))
        {
            if (Path.GetFileName(dir).StartsWith("PelnoTro", StringComparison.OrdinalIgnoreCase))
            {
                yield return dir;
            }
        }
    }

    private static IEnumerable<string> PortableSiblings(string? runningExe)
    {
        // No running exe, or one not on disk, means no portable copies at all.
        if (string.IsNullOrWhiteSpace(runningExe) || !File.Exists(runningExe))
        {
            yield break;
        }

        // Only stand-alone PelnoTro builds — a .dll host must never be deleted.
        if (!IsPelnoTroExeName(Path.GetFileName(runningExe))) yield break;

        // Full paths here match the form IsSafeAppPath compares against.
        yield return Path.GetFullPath(runningExe);

        var dir = Path.GetDirectoryName(runningExe);
        if (string.IsNullOrEmpty(dir)) yield break;

        foreach (var name in ExeNames)
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) yield return Path.GetFullPath(candidate);
        }

        // Only the README in the executable's own folder is considered.
        var readme = Path.Combine(dir, "README.txt");
        if (IsPelnoTroReadme(readme)) yield return Path.GetFullPath(readme);
    }

    /// <summary>README.txt is too generic a name to delete on sight; only a
    /// copy whose first line is unmistakably PelnoTro counts.</summary>
    private static bool IsPelnoTroReadme(string path)
    {
        if (!Path.GetFileName(path).Equals("README.txt", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // ReadLines is lazy, so only the first line is read; an empty file yields "" and is
            // rejected.
            var firstLine = File.ReadLines(path).FirstOrDefault() ?? "";
            return firstLine.Contains("PelnoTro", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void AddIfExists(List<string> list, string path)
    {
        // Paths that do not exist never enter the plan, so Run never touches them.
        if (Directory.Exists(path) || File.Exists(path))
        {
            list.Add(Path.GetFullPath(path));
        }
    }

    private static bool IsUnder(string full, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        // Trimming lets a root given with a trailing separator compare equal to the same folder
        // without one.
        var normalized = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(full);
        // The separator suffix stops a sibling folder such as PelnoTro2 from matching the PelnoTro root
        // by prefix alone.
        return candidate.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
                // Success means the path is gone afterwards, not merely that the call returned.
                return !Directory.Exists(path);
            }

            if (File.Exists(path))
            {
                // File.Delete throws on read-only files, so the attribute is reset first.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return !File.Exists(path);
            }
        }
        catch
        {
            // Locked or vanished already; the caller decides what to do with it.
        }

        // Also reached when the path no longer exists, which callers treat like a failed delete.
        return false;
    }

    /// <summary>
    /// Deleting a pinned shortcut alone leaves a dead taskbar entry behind.
    /// Shell.Application is used to invoke the "Unpin from taskbar" verb.
    /// </summary>
    private static void TryUnpin(string shortcutPath)
    {
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(shortcutPath))
        {
            return;
        }

        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null) return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic folder = shell.NameSpace(Path.GetDirectoryName(shortcutPath)!);
            // ParseName returns null for a missing item; the Verbs call on it then throws into the
            // catch.
            dynamic? item = folder.ParseName(Path.GetFileName(shortcutPath));

            foreach (var verb in (System.Collections.IEnumerable)item.Verbs())
            {
                // Menu names carry & as an accelerator marker, e.g. "Unpin from tas&kbar";
                // removing it allows a plain comparison. If no verb matches, nothing happens.
                var name = ((string)verb.Name).Replace("&", "").Trim();
                if (name.Equals("Unpin from taskbar", StringComparison.OrdinalIgnoreCase))
                {
                    verb.DoIt();
                    return;
                }
            }
        }
        catch
        {
            // Best effort — an unpinned leftover is cosmetic, not data loss.
        }
    }

    /// <summary>
    /// After this process exits there is nothing left holding the running
    /// binary, so a detached cmd sweep removes it after a short delay. The
    /// delay keeps the sweep from racing the parent's own exit.
    /// </summary>
    private static void ScheduleDelete(IEnumerable<string> files)
    {
        var commands = files
            .Where(f => File.Exists(f) && IsSafeAppPath(f, Environment.ProcessPath) && !f.Contains('%'))
            .Select(f => $"del /f /q \"{f.Replace("\"", "")}\"")
            .ToList();

        if (commands.Count == 0) return;

        // ping sends two echoes one second apart, giving roughly a one-second wait; the &
        // separators run every del even when an earlier one fails.
        var script = $"ping 127.0.0.1 -n 2 >nul & {string.Join(" & ", commands)}";
        var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + script)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        System.Diagnostics.Process.Start(psi);
    }
}

/// <summary>What an uninstall removed and what could only be scheduled.</summary>
public sealed record UninstallResult(IReadOnlyList<string> Removed, IReadOnlyList<string> Scheduled);
