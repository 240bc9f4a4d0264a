using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelnoTro.Desktop.Models;

namespace PelnoTro.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The settings passed in; they are only read, so Cancel leaves them exactly as they were.
    /// </summary>
    private readonly AppSettings _original;

    /// <summary>
    /// A new AppSettings with the edited values, set only when Save succeeds.
    /// </summary>
    public AppSettings Settings { get; private set; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _original = settings;
        Settings = settings;
        ApiBaseUrlBox.Text = settings.ApiBaseUrl;
        // FormatLink ignores case, so the stored format is matched the same way. An unknown one
        // selects nothing and is kept on Save.
        CopyFormatBox.SelectedItem = CopyFormatBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Content, settings.CopyFormat, StringComparison.OrdinalIgnoreCase));
        UploadPrivateBox.IsChecked = settings.UploadPrivate;
        WatchFolderEnabledBox.IsChecked = settings.WatchFolderEnabled;
        WatchFolderPathBox.Text = settings.WatchFolderPath;
        MaxParallelUploadsBox.Text = settings.MaxParallelUploads.ToString();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose a watch folder" };
        if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            WatchFolderPathBox.Text = dlg.FolderName;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// An invalid address or parallel count keeps the window open with the error shown.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorLabel.Text = "";
        var url = ApiBaseUrlBox.Text.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ErrorLabel.Text = "Enter the server address as an http:// or https:// URL.";
            return;
        }

        if (!int.TryParse(MaxParallelUploadsBox.Text.Trim(), out var parallel))
        {
            ErrorLabel.Text = "Parallel uploads must be a whole number.";
            return;
        }

        Settings = new AppSettings
        {
            ApiBaseUrl = url,
            ApiToken = _original.ApiToken,
            Username = _original.Username,
            CopyFormat = (CopyFormatBox.SelectedItem as ComboBoxItem)?.Content as string ?? _original.CopyFormat,
            UploadPrivate = UploadPrivateBox.IsChecked == true,
            WatchFolderEnabled = WatchFolderEnabledBox.IsChecked == true,
            WatchFolderPath = WatchFolderPathBox.Text.Trim(),
            MaxParallelUploads = parallel,
            Theme = _original.Theme,
        };
        DialogResult = true;
    }
}
