/*
 * Decides at startup which window the process opens. It opens the archive window when launched in
 * zip-only mode or when given archive paths, and the main window otherwise. Zip-only mode comes
 * from an extract flag, the executable's own name, or a zip or archive flag. The file association
 * is ensured before the arguments are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop;

public partial class App : Application
{
    private void App_OnStartup(object sender, StartupEventArgs e)
    {
        PicZipAssociation.Ensure();

        // Only arguments that do not start with '-' or '/' and name an existing file or folder
        // become paths; for "--zip a.piczip", only a.piczip is kept, and only if it exists.
        var args = e.Args ?? Array.Empty<string>();
        // When the process path is unknown the name is empty, so the name checks in IsZipOnlyMode
        // fail and only the flags decide.
        var exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "") ?? "";
        var zipOnly = HasFlag(args, "--extract", "/extract") ||
                      IsZipOnlyMode(exeName, args);

        var paths = args
            .Where(a => !a.StartsWith('-') && !a.StartsWith('/'))
            .Where(a => File.Exists(a) || Directory.Exists(a))
            .ToList();

        var archives = paths.Where(PicZipAssociation.IsArchive).ToList();
        var extras = paths.Where(p => !PicZipAssociation.IsArchive(p)).ToList();

        // Opened with .piczip → ZIP app only (no PelnoTro JPEG/PNG UI at launch).
        if (zipOnly || archives.Count > 0)
        {
            var archiveWindow = new ArchiveWindow { StandaloneMode = zipOnly || archives.Count > 0 };
            // Non-archive paths are added to the archive window before any extraction begins.
            if (extras.Count > 0)
                archiveWindow.AddPaths(extras);

            MainWindow = archiveWindow;
            archiveWindow.Show();
            if (archives.Count > 0)
                archiveWindow.BeginExtract(archives, queueMore: false);
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    private static bool IsZipOnlyMode(string exeName, IReadOnlyList<string> args)
    {
        // Names are compared case-insensitively, so an executable named PELNOTRO-ZIP also selects
        // zip-only mode.
        if (exeName.Equals("PelnoTro-Zip", StringComparison.OrdinalIgnoreCase))
            return true;
        if (exeName.Equals("PelnoTro-Archive", StringComparison.OrdinalIgnoreCase))
            return true;
        return HasFlag(args, "--zip", "--archive", "/zip");
    }

    private static bool HasFlag(IReadOnlyList<string> args, params string[] flags) =>
        args.Any(a => flags.Any(f => a.Equals(f, StringComparison.OrdinalIgnoreCase)));
}
