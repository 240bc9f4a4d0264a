/*
 * Dialog that shows a fixed page link as text and QR code, and copies that link or a direct
 * download link to the clipboard.
 */
using System.Windows;
using System.Windows.Input;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop
{
    public partial class ShareWindow : Window
    {
        public const string PageUrl = "https://pelnotro.example/desktop";

        public const string ZipExeUrl = "https://pelnotro.example/desktop/PelnoTro-Zip.exe";

        public ShareWindow()
        {
            InitializeComponent();
            LinkLabel.Text = PageUrl;
            QrImage.Source  = QrImages.Png(PageUrl);
        }

        /// <summary>
        /// Attaches to the owner only while it is visible, and otherwise centers on screen.
        /// ShowDialog blocks until the window closes.
        /// </summary>
        public static void ShowShare(Window? owner)
        {
            var w = new ShareWindow();
            if (owner is not null && owner.IsVisible) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowDialog();
        }

        private void CopyPage_Click(object sender, RoutedEventArgs e)
        {
            Copy(PageUrl, "Page link copied. Open it on the other device.");
        }

        private void CopyZip_Click(object sender, RoutedEventArgs e)
        {
            Copy(ZipExeUrl, "Zip EXE link copied. Paste on the other Windows PC.");
        }

        /// <summary>
        /// Clipboard.SetText can throw, for example while another process holds the clipboard, so
        /// any failure shows a fallback message.
        /// </summary>
        private void Copy(string text, string ok)
        {
            try
            {
                Clipboard.SetText(text);
                ShareStatus.Text = ok;
            }
            catch
            {
                ShareStatus.Text = "Could not copy. Select the link above.";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// DragMove needs the left button held, so it is only called when the button is pressed.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
