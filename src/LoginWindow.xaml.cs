/*
 * A modal sign-in dialog that sends the entered login and password, with the base URL given at
 * construction, to the shared client's LoginAsync. On success it keeps the returned token,
 * username and plan in read-only properties and sets DialogResult to true, so the caller reads
 * them after ShowDialog returns.
 */
using System.Windows;
using PelnoTro.Desktop.Services;

namespace PelnoTro.Desktop;

public partial class LoginWindow : Window
{
    private readonly PelnoTroClient _client;
    private readonly string _baseUrl;

    public string? ApiToken { get; private set; }
    public string? Username { get; private set; }
    public string? Plan { get; private set; }

    public LoginWindow(PelnoTroClient client, string baseUrl, string? presetUser = null)
    {
        InitializeComponent();
        _client = client;
        _baseUrl = baseUrl;
        // A preset user (the stored username) pre-fills the login box, so on load the password box
        // takes focus instead.
        if (!string.IsNullOrWhiteSpace(presetUser)) UserBox.Text = presetUser;
        // Focus is set in Loaded because the dialog's controls cannot take keyboard focus before
        // the window is shown.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(UserBox.Text)) UserBox.Focus();
            else PassBox.Focus();
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        ErrorLabel.Text = "";
        // Only the login is trimmed; the password is sent exactly as typed.
        var login = UserBox.Text.Trim();
        var password = PassBox.Password;
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            ErrorLabel.Text = "Enter username/email and password.";
            return;
        }

        // The button stays disabled while the request runs, so a second click cannot start a
        // parallel login.
        SignInBtn.IsEnabled = false;
        SignInBtn.Content = "Signing in…";
        try
        {
            var (ok, token, user, plan, error) = await _client.LoginAsync(_baseUrl, login, password);
            if (!ok || string.IsNullOrWhiteSpace(token))
            {
                ErrorLabel.Text = error;
                return;
            }

            ApiToken = token;
            Username = user;
            Plan = plan;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
        finally
        {
            // This restore runs on every exit path, including failures and thrown exceptions.
            SignInBtn.IsEnabled = true;
            SignInBtn.Content = "Sign in";
        }
    }
}
