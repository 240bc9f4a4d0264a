using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop;

/// <summary>PicZip window: packs the listed files into a .piczip and extracts archives.</summary>
public partial class ArchiveWindow : Window
{
    private const string PasswordChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    private readonly ObservableCollection<string> _files = new();
    private bool _standaloneMode;

    public ArchiveWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
    }

    /// <summary>
    /// True when this window is the whole app; only the title changes.
    /// </summary>
    public bool StandaloneMode
    {
        get => _standaloneMode;
        set
        {
            _standaloneMode = value;
            Title = value ? "PelnoTro Zip" : "PelnoTro Archive";
        }
    }

    /// <summary>
    /// Paths already listed are matched case-insensitively and skipped, as MainWindow.Enqueue does.
    /// </summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        var existing = new HashSet<string>(_files, StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var file in LocalArchiveService.EnumerateAnyFiles(paths))
        {
            if (!existing.Add(file)) continue;
            _files.Add(file);
            added++;
        }

        StatusBar.Text = added == 0 ? "No new files found." : $"Added {added} file(s).";
    }

    /// <summary>
    /// Extracts the archives one after another. With queueMore, what each one holds is added to the
    /// list behind the files already there.
    /// </summary>
    public async void BeginExtract(IReadOnlyList<string> archives, bool queueMore)
    {
        SaveBtn.IsEnabled = false;
        try
        {
            foreach (var archive in archives)
                await ExtractOneAsync(archive, queueMore);
        }
        finally
        {
            SaveBtn.IsEnabled = true;
        }
    }

    private async Task ExtractOneAsync(string archive, bool queueMore)
    {
        var fullPath = Path.GetFullPath(archive);
        var destination = Path.Combine(Path.GetDirectoryName(fullPath) ?? "", Path.GetFileNameWithoutExtension(fullPath));
        var name = Path.GetFileName(fullPath);

        string? password = null;
        if (LocalArchiveService.IsEncrypted(fullPath))
        {
            password = AppDialog.AskPassword(this, "Password", $"{name} is password protected.", PasswordBox.Text);
            // Cancel skips this archive.
            if (password == null) return;
        }

        while (true)
        {
            try
            {
                await LocalArchiveService.ExtractZipAsync(fullPath, destination, password, NewProgress(), CancellationToken.None);
                break;
            }
            catch (Exception ex) when (LocalArchiveService.IsPasswordError(ex))
            {
                password = AppDialog.AskPassword(this, "Wrong password", $"The password for {name} was wrong. Try again.", password);
                if (password == null) return;
            }
            catch (Exception ex)
            {
                // A blocked entry, a threat found by the scan or a corrupt file: nothing was
                // written to the destination, and the next archive goes on.
                StatusBar.Text = "Could not extract " + name;
                AppDialog.Inform(this, "Could not extract " + name, ex.Message);
                return;
            }
        }

        StatusBar.Text = "Extracted " + name;
        if (queueMore) AddPaths(new[] { destination });
        if (AppDialog.Confirm(this, "Extracted", destination, "Open folder", "Close"))
            OpenExplorer($"\"{destination}\"");
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Add files", Multiselect = true };
        if (dlg.ShowDialog(this) == true)
            AddPaths(dlg.FileNames);
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        PasswordBox.Text = RandomNumberGenerator.GetString(PasswordChars, 20);
        try
        {
            Clipboard.SetText(PasswordBox.Text);
            StatusBar.Text = "Password generated and copied to the clipboard.";
        }
        catch
        {
            // If the clipboard is busy the password can still be copied from the box.
            StatusBar.Text = "Password generated. Copy it from the box.";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            AppDialog.Inform(this, "Nothing to save", "Add files to pack first.");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Save PicZip",
            Filter = "PicZip|*.piczip|ZIP archive|*.zip",
            DefaultExt = ".piczip",
            FileName = "PicZip.piczip"
        };
        if (dlg.ShowDialog(this) != true) return;

        var zipPath = dlg.FileName;
        var password = PasswordBox.Text;
        // Entries are flat file names; a repeated name gets a numeric suffix in the archive.
        var files = _files.Select(f => (f, Path.GetFileName(f))).ToList();
        SaveBtn.IsEnabled = false;
        try
        {
            await LocalArchiveService.CreateZipAsync(files, zipPath, password, NewProgress(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusBar.Text = "Could not save the PicZip.";
            AppDialog.Inform(this, "Could not save the PicZip", ex.Message);
            return;
        }
        finally
        {
            SaveBtn.IsEnabled = true;
        }

        StatusBar.Text = "Saved " + zipPath;
        // With no LAN address the share is null and the dialog shows no QR code. It stops serving
        // once the dialog has closed.
        bool openFolder;
        using (var share = LanFileShare.TryStart(zipPath))
            openFolder = AppDialog.Saved(this, zipPath, password, share);
        if (openFolder)
            OpenExplorer($"/select,\"{zipPath}\"");
    }

    /// <summary>
    /// Created on the UI thread, so reports are posted back to it.
    /// </summary>
    private Progress<ArchiveProgress> NewProgress() => new(p =>
    {
        JobProgress.Value = p.Fraction;
        StatusBar.Text = p.Name;
    });

    private static void OpenExplorer(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch
        {
            // Opening the folder is a convenience; the path is shown in the dialog.
        }
    }
}
