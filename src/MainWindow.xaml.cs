/*
 * Queues image files from drag-and-drop, the file and folder pickers, and an optional watched
 * folder into a list bound to the window. It uploads them concurrently through the shared client,
 * using the stored token, and copies the result links to the clipboard. Settings are loaded at
 * construction and saved after sign-in, sign-out and settings changes, and the session is checked
 * once the window has loaded. Each item's Status string ("Queued", "Uploading", "Done", "Failed")
 * decides whether it is uploaded, copied or cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PelnoTro.Desktop.Models;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop;

public partial class MainWindow : Window
{
    private readonly PelnoTroClient _client = new();
    /// <summary>
    /// Additions and removals show up in the bound list at once; Enqueue treats two paths as the
    /// same item when they differ only in letter case.
    /// </summary>
    private readonly ObservableCollection<UploadItemVm> _queue = new();
    private AppSettings _settings;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// A new source is created for each upload run; in this class it is cancelled only when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? _uploadCts;
    /// <summary>
    /// Blocks a second upload run from starting while one is in progress.
    /// </summary>
    private bool _uploading;

    public MainWindow()
    {
        InitializeComponent();
        _settings = SettingsStore.Load();
        if (string.IsNullOrWhiteSpace(_settings.Theme)) _settings.Theme = "jarvis";
        QueueList.ItemsSource = _queue;
        // The network session check is deferred until the window is shown.
        Loaded += async (_, _) => await RefreshAccountAsync();
        ApplyWatchFolder();
        RefreshQueueCount();
    }

    private void RefreshQueueCount()
    {
        var n = _queue.Count;
        // Examples: 0 items gives an empty label, 1 gives "· 1 file", 3 gives "· 3 files".
        QueueCountLabel.Text = n == 0 ? "" : $"· {n} file{(n == 1 ? "" : "s")}";
    }

    private async Task RefreshAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.ApiToken))
        {
            AccountLabel.Text = "Not signed in";
            SignInBtn.Visibility = Visibility.Visible;
            SignOutBtn.Visibility = Visibility.Collapsed;
            StatusBar.Text = "Ready — click Sign in with your pelnotro.com account.";
            return;
        }

        StatusBar.Text = "Checking session…";
        // When the session is invalid, the stored token is left in settings, so it is checked
        // again at the next start.
        var (valid, user, error) = await _client.ValidateTokenAsync(_settings.ApiBaseUrl, _settings.ApiToken);
        if (valid)
        {
            // Prefers the username returned by the server and falls back to the stored one, then
            // persists it.
            var display = string.IsNullOrWhiteSpace(user) ? _settings.Username : user;
            if (!string.IsNullOrWhiteSpace(display)) _settings.Username = display;
            AccountLabel.Text = string.IsNullOrWhiteSpace(display) ? "Signed in" : display;
            SignInBtn.Visibility = Visibility.Collapsed;
            SignOutBtn.Visibility = Visibility.Visible;
            StatusBar.Text = "Ready — drop a folder or choose files.";
            SettingsStore.Save(_settings);
        }
        else
        {
            AccountLabel.Text = "Session expired";
            SignInBtn.Visibility = Visibility.Visible;
            SignOutBtn.Visibility = Visibility.Collapsed;
            StatusBar.Text = "Sign in again: " + error;
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var login = new LoginWindow(_client, _settings.ApiBaseUrl, _settings.Username)
        {
            Owner = this
        };
        // A cancelled dialog or an empty token leaves settings and labels unchanged.
        if (login.ShowDialog() != true || string.IsNullOrWhiteSpace(login.ApiToken))
            return;

        _settings.ApiToken = login.ApiToken;
        // Keeps the previous username when the login response gives none.
        _settings.Username = login.Username ?? _settings.Username;
        SettingsStore.Save(_settings);
        AccountLabel.Text = string.IsNullOrWhiteSpace(login.Username) ? "Signed in" : login.Username;
        SignInBtn.Visibility = Visibility.Collapsed;
        SignOutBtn.Visibility = Visibility.Visible;
        StatusBar.Text = string.IsNullOrWhiteSpace(login.Plan)
            ? "Signed in — drop a folder or choose files."
            : $"Signed in as {login.Username} ({login.Plan}) — drop a folder or choose files.";
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Only the token is cleared; the username stays so the next sign-in dialog is pre-filled.
        _settings.ApiToken = "";
        SettingsStore.Save(_settings);
        AccountLabel.Text = "Not signed in";
        SignInBtn.Visibility = Visibility.Visible;
        SignOutBtn.Visibility = Visibility.Collapsed;
        StatusBar.Text = "Signed out.";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow(_settings) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // The edited settings replace the current object, and the watcher and session are
            // rebuilt because the folder, base URL or token may have changed.
            _settings = win.Settings;
            SettingsStore.Save(_settings);
            ApplyWatchFolder();
            RefreshAccountAsync();
        }
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        var win = new ArchiveWindow { Owner = this };
        // Only queued files that still exist on disk are handed to the archive window.
        var paths = _queue.Select(q => q.FilePath).Where(File.Exists).ToList();
        if (paths.Count > 0) win.AddPaths(paths);
        win.ShowDialog();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose images",
            Multiselect = true,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.avif|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            Enqueue(dlg.FileNames);

        // The folder picker opens after the file picker whether or not files were chosen; any
        // exception it throws is swallowed, so the files already chosen stay queued.
        var folderDlg = new OpenFolderDialog
        {
            Title = "Or choose a folder of images (Cancel to skip)"
        };
        try
        {
            if (folderDlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(folderDlg.FolderName))
                Enqueue(new[] { folderDlg.FolderName });
        }
        catch
        {
            // Folder pick is optional
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; every other kind of drag is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null) return;
        Enqueue(paths);
    }

    private void Enqueue(IEnumerable<string> paths)
    {
        // The set starts with the paths already queued, so Add returns false for those and for
        // repeats within the same batch. For example, dropping "A.png" while "a.png" is queued
        // adds nothing and reports "No new image files found."
        var existing = new HashSet<string>(_queue.Select(q => q.FilePath), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var file in PelnoTroClient.EnumerateImages(paths))
        {
            if (!existing.Add(file)) continue;
            _queue.Add(new UploadItemVm { FilePath = file });
            added++;
        }

        StatusBar.Text = added == 0
            ? "No new image files found."
            : $"Queued {added} image(s). Click Upload all.";
        RefreshQueueCount();
    }

    private async void UploadQueue_Click(object sender, RoutedEventArgs e)
    {
        if (_uploading) return;
        if (string.IsNullOrWhiteSpace(_settings.ApiToken))
        {
            MessageBox.Show(this, "Sign in with your pelnotro.com account first.", "PelnoTro",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Opens the sign-in dialog directly; the upload does not resume by itself, so the user
            // has to click again.
            SignIn_Click(sender, e);
            return;
        }

        // Failed items are retried; items that are Done or Uploading are skipped.
        var pending = _queue.Where(q => q.Status is "Queued" or "Failed").ToList();
        if (pending.Count == 0)
        {
            StatusBar.Text = "Nothing to upload.";
            return;
        }

        _uploading = true;
        UploadBtn.IsEnabled = false;
        _uploadCts = new CancellationTokenSource();

        var ct = _uploadCts.Token;
        var done = 0;
        var okCount = 0;
        var failCount = 0;
        // Examples: a setting of 0 runs 1 upload at a time, and 20 runs 8.
        var parallel = Math.Clamp(_settings.MaxParallelUploads, 1, 8);
        using var gate = new SemaphoreSlim(parallel);

        try
        {
        // Every item's task starts at once, and the semaphore lets only `parallel` of them upload
        // at the same time.
        await Task.WhenAll(pending.Select(async item =>
        {
            // The wait sits outside the try block, so a wait cancelled here never releases a slot
            // it did not take.
            await gate.WaitAsync(ct);
            try
            {
                item.Status = "Uploading";
                item.Error = null;
                item.Progress = 0;
                // Progress<double> posts its callbacks to the context it was created on, so item
                // progress updates go back to the UI thread.
                var progress = new Progress<double>(p => item.Progress = p);
                var result = await _client.UploadAsync(
                    _settings.ApiBaseUrl,
                    _settings.ApiToken!,
                    item.FilePath,
                    _settings.UploadPrivate,
                    progress,
                    ct);

                if (result.Success)
                {
                    item.Status = "Done";
                    item.PageUrl = result.PageUrl;
                    item.DirectUrl = result.DirectUrl;
                    item.BbCode = result.BbCode;
                    item.Markdown = result.Markdown;
                    item.Html = result.Html;
                    item.Progress = 1;
                    item.IsExpanded = true;
                    // The counters are read after WhenAll completes, to build the final status
                    // line.
                    Interlocked.Increment(ref okCount);
                    AutoCopy(item);
                    // Scrolling is queued at Background priority, so it runs after the newly
                    // expanded item has been laid out.
                    Dispatcher.BeginInvoke(() => QueueList.ScrollIntoView(item),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    item.Status = "Failed";
                    item.Error = result.Error;
                    Interlocked.Increment(ref failCount);
                }
            }
            finally
            {
                gate.Release();
                // Counted in finally, so failed and throwing items also move the bar forward. For
                // example, 3 of 4 finished gives 0.75 and "Uploading 3/4…".
                var finished = Interlocked.Increment(ref done);
                Dispatcher.Invoke(() =>
                {
                    OverallProgress.Value = (double)finished / pending.Count;
                    StatusBar.Text = $"Uploading {finished}/{pending.Count}…";
                });
            }
        }));

            StatusBar.Text = $"Finished — {okCount} ok, {failCount} failed.";
        }
        catch (OperationCanceledException)
        {
            // Reached when the token is cancelled, which happens when the window closes during a
            // run.
            StatusBar.Text = "Upload cancelled.";
        }
        finally
        {
            // The guard and the button are restored however the run ends.
            _uploading = false;
            UploadBtn.IsEnabled = true;
        }
    }

    private void AutoCopy(UploadItemVm item)
    {
        // Uses the configured format. Each success overwrites the clipboard, so after a run it
        // holds the last completed item's link, and a busy clipboard is skipped without a message.
        var text = FormatLink(item, null);
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
        }
        catch
        {
            // clipboard busy
        }
    }

    private string? FormatLink(UploadItemVm item, string? format = null)
    {
        // A null format falls back to the settings value and is lowercased, so "Markdown" selects
        // item.Markdown. Any unlisted value, "bbcode" included, gives BbCode, or DirectUrl when
        // BbCode is null.
        var f = (format ?? _settings.CopyFormat).ToLowerInvariant();
        return f switch
        {
            "page" => item.PageUrl,
            "markdown" => item.Markdown,
            "html" => item.Html,
            "direct" => item.DirectUrl,
            _ => item.BbCode ?? item.DirectUrl
        };
    }

    private void ToggleLinks_Click(object sender, RoutedEventArgs e)
    {
        // The item comes from the button's Tag; items without links cannot expand.
        if (sender is not System.Windows.Controls.Button { Tag: UploadItemVm item }) return;
        if (!item.HasLinks) return;
        item.IsExpanded = !item.IsExpanded;
        if (item.IsExpanded)
            Dispatcher.BeginInvoke(() => QueueList.ScrollIntoView(item),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CopyFormat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        if (btn.DataContext is not UploadItemVm item) return;
        // With no Tag the format is "bbcode", which FormatLink handles through its default branch.
        var format = btn.Tag as string ?? "bbcode";
        var text = FormatLink(item, format);
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusBar.Text = item.Error ?? "No link yet.";
            return;
        }

        CopyText(text, "Copied " + format + " for " + item.FileName);
    }

    private void CopyItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: UploadItemVm item }) return;
        var text = FormatLink(item);
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusBar.Text = item.Error ?? "No link yet.";
            return;
        }

        CopyText(text, "Copied " + _settings.CopyFormat + " for " + item.FileName);
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        // Collects the configured-format link of each Done item, drops empty ones, and joins the
        // rest one per line.
        var links = _queue
            .Where(q => q.Status == "Done")
            .Select(q => FormatLink(q))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        if (links.Count == 0)
        {
            StatusBar.Text = "No completed uploads to copy.";
            return;
        }

        CopyText(string.Join(Environment.NewLine, links), $"Copied {links.Count} link(s).");
    }

    /// <summary>
    /// Clipboard.SetText throws when another program holds the clipboard open; the status then
    /// says so, and the button can be clicked again.
    /// </summary>
    private void CopyText(string text, string ok)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusBar.Text = ok;
        }
        catch
        {
            StatusBar.Text = "Could not copy: the clipboard is busy. Try again.";
        }
    }

    private void ClearDone_Click(object sender, RoutedEventArgs e)
    {
        // Walks backwards, so RemoveAt never shifts an index that has not been visited yet.
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            if (_queue[i].Status == "Done") _queue.RemoveAt(i);
        }
        RefreshQueueCount();
    }

    private void ApplyWatchFolder()
    {
        // The old watcher is always disposed; if the feature is disabled or the folder is missing,
        // no new one is created.
        _watcher?.Dispose();
        _watcher = null;
        if (!_settings.WatchFolderEnabled || string.IsNullOrWhiteSpace(_settings.WatchFolderPath))
            return;

        if (!Directory.Exists(_settings.WatchFolderPath))
            return;

        _watcher = new FileSystemWatcher(_settings.WatchFolderPath)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime
        };
        // Watcher events arrive off the UI thread, so the image check and Enqueue are marshalled
        // to the dispatcher because Enqueue changes the bound list and labels.
        _watcher.Created += (_, args) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (PelnoTroClient.IsImage(args.FullPath))
                    Enqueue(new[] { args.FullPath });
            });
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        _watcher?.Dispose();
        // Cancels any running upload before the client it uses is disposed.
        _uploadCts?.Cancel();
        _client.Dispose();
        base.OnClosed(e);
    }
}
