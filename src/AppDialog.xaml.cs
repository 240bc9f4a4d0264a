/*
 * Builds one themed modal window for messages, yes/no questions, password entry and save results.
 * Create sets the title, body and buttons, Show reveals the optional path, password and QR panels,
 * and ShowDialog blocks until a button or close ends it. The button handlers set _result, which
 * each static entry point reads. When a LAN share is passed, the dialog subscribes to its
 * progress, updates the bar on the UI thread, and unsubscribes once the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop;

/// <summary>Themed dialog for PicZip messages, confirmations, password prompts and save results.</summary>
public partial class AppDialog : Window
{
    /// <summary>
    /// Only the primary button sets this true; closing the window any other way leaves it false, so
    /// Confirm returns false and AskPassword returns null.
    /// </summary>
    private bool _result;
    private LanFileShare? _share;
    private Action<ArchiveProgress>? _shareHandler;

    public AppDialog()
    {
        InitializeComponent();
        // Unsubscribing on close stops share progress from reaching a closed dialog and drops the
        // share's reference to it.
        Closed += (_, _) => DetachShare();
    }

    public static void Inform(Window? owner, string title, string body) =>
        Show(owner, title, body, null, null, "OK", null, null);

    public static bool Confirm(Window? owner, string title, string body, string yes = "Yes", string no = "No") =>
        Show(owner, title, body, null, null, yes, no, null);

    /// <summary>Asks for a password; returns null when cancelled.</summary>
    public static string? AskPassword(Window? owner, string title, string body, string? initial = null)
    {
        var d = Create(owner, title, body, "Unlock", "Cancel");
        d.AskPassPanel.Visibility = Visibility.Visible;
        d.AskPassBox.Text = initial ?? "";
        d.AskPassBox.Focus();
        d.AskPassBox.SelectAll();
        d.ShowDialog();
        // A confirmed empty box returns "" rather than null, so null means only that the prompt
        // was cancelled.
        return d._result ? d.AskPassBox.Text ?? "" : null;
    }

    public static bool Saved(Window? owner, string path, string password, LanFileShare? share = null)
    {
        // The text depends on whether a password was set; the share note is appended only when a
        // share exists.
        var body = string.IsNullOrEmpty(password)
            ? "PicZip saved on this PC. Originals were not uploaded."
            : "PicZip saved. Copy the password now — there is no recovery. It was also copied to the clipboard when you generated it.";
        if (share != null)
        {
            body += "\n\nScan the code on another device on the same Wi‑Fi to download this PicZip. Keep this window open until they finish. Allow the Windows firewall prompt if it appears.";
            if (!string.IsNullOrEmpty(password))
                body += "\nThey will still need the password to extract it.";
        }

        return Show(owner, "PicZip saved", body, path, password, "Open folder", "Close", share);
    }

    private static bool Show(Window? owner, string title, string body, string? path,
        string? password, string primary, string? secondary, LanFileShare? share)
    {
        var d = Create(owner, title, body, primary, secondary);
        if (!string.IsNullOrWhiteSpace(path))
        {
            d.PathBox.Text = path;
            d.PathBox.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrEmpty(password))
        {
            d.PasswordBox.Text = password;
            d.PasswordPanel.Visibility = Visibility.Visible;
        }

        if (share != null)
        {
            d.QrPanel.Visibility = Visibility.Visible;
            d.ShareUrlBox.Text = share.Url;
            // The QR image encodes the same URL shown in the text box, so either can be used to
            // reach the download.
            d.QrImage.Source = QrImages.Png(share.Url);
            d.AttachShare(share);
        }

        d.ShowDialog();
        return d._result;
    }

    private void AttachShare(LanFileShare share)
    {
        _share = share;
        // Progress may be raised off the UI thread, so updates are marshalled through the
        // dispatcher before they touch any controls.
        _shareHandler = p =>
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(() => ApplyShareProgress(p));
            else
                ApplyShareProgress(p);
        };
        share.Progress += _shareHandler;
    }

    private void DetachShare()
    {
        if (_share != null && _shareHandler != null)
            _share.Progress -= _shareHandler;
        _share = null;
        _shareHandler = null;
    }

    private void ApplyShareProgress(ArchiveProgress p)
    {
        // A progress item named "Interrupted" resets the bar and status instead of reporting
        // bytes.
        if (p.Name == "Interrupted")
        {
            ShareProgress.Value = 0;
            SharePercent.Text = "0%";
            ShareStatus.Text = "Transfer interrupted. Waiting for a device again…";
            return;
        }

        ShareProgress.Value = p.Fraction;
        // For example, a Fraction of 0.456 rounds to 46 and shows "46%". Values outside 0 to 1 are
        // clamped to 0 or 100.
        var pct = (int)Math.Clamp(Math.Round(p.Fraction * 100), 0, 100);
        SharePercent.Text = $"{pct}%";
        // Once Fraction reaches 1 the transfer counts as finished, and the byte counts are no
        // longer shown.
        ShareStatus.Text = p.Fraction >= 1
            ? "Sent — they have the file. You can close this."
            : $"SEND {pct}% · {FormatBytes(p.BytesDone)} / {FormatBytes(p.BytesTotal)}";
    }

    /// <summary>
    /// For example, 1023 gives "1023 B", 1536 gives "1.5 KB", and 3221225472 gives "3 GB".
    /// </summary>
    private static string FormatBytes(long n)
    {
        const double kb = 1024, mb = kb * 1024, gb = mb * 1024;
        if (n < kb) return n + " B";
        if (n < mb) return (n / kb).ToString("0.#") + " KB";
        if (n < gb) return (n / mb).ToString("0.#") + " MB";
        return (n / gb).ToString("0.##") + " GB";
    }

    private static AppDialog Create(Window? owner, string title, string body,
        string primary, string? secondary)
    {
        var d = new AppDialog();
        // When the owner is null or not visible, the dialog is centred on screen instead of
        // attached to it.
        if (owner != null && owner.IsVisible)
            d.Owner = owner;
        else
            d.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        d.Title = title;
        d.TitleText.Text = title;
        d.BodyText.Text = body;
        d.PrimaryBtn.Content = primary;
        // Dialogs with no secondary label, such as Inform, show a single button.
        if (string.IsNullOrEmpty(secondary))
            d.SecondaryBtn.Visibility = Visibility.Collapsed;
        else
            d.SecondaryBtn.Content = secondary;
        return d;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        _result = true;
        // Setting DialogResult on a window opened with ShowDialog closes it and returns control to
        // Show or AskPassword.
        DialogResult = true;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        _result = false;
        DialogResult = false;
    }

    private void CopyPassword_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PasswordBox.Text)) return;
        // A busy clipboard throws; the text stays in the box to copy by hand.
        try { Clipboard.SetText(PasswordBox.Text); } catch { }
        PrimaryBtn.Focus();
    }

    private void CopyShare_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(ShareUrlBox.Text)) return;
        // A busy clipboard throws; the text stays in the box to copy by hand.
        try { Clipboard.SetText(ShareUrlBox.Text); } catch { }
        PrimaryBtn.Focus();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, hence the check before dragging
        // the window by its body.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
