/*
 * Runs the login screen. Typed credentials are checked and sent through LauncherCore; on success
 * the window opens the main window and closes itself, and on failure it shows the server's message
 * and shakes the form. When Remember me is ticked, the password is encrypted with Windows data
 * protection for the current user and stored in application settings together with the username.
 * The static TryLoadAndDecryptCredentials reads them back so App can log in before this window
 * exists.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SwotLauncher.Core;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace SwotLauncher
{
    public partial class LoginWindow : Window
    {
        private readonly LauncherCore _launcherCore;
        private readonly Storyboard _loadingAnimation;
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing it makes every previously saved
        /// password fail to decrypt and get wiped.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
        /// <summary>
        /// Static so it is shared with the rest of the app; App also sets it after a silent login.
        /// </summary>
        public static string LoggedInUsername { get; set; }

        public LoginWindow()
        {
            InitializeComponent();

            _launcherCore = new LauncherCore();

            LoginButton.Click += OnLoginClicked;
            RegisterButton.Click += OnRegisterClicked;
            ForgotPasswordButton.Click += OnForgotPasswordClicked;

            CloseButton.Click += (s, e) => App.Current.Shutdown();
            MinimizeButton.Click += (s, e) => this.WindowState = WindowState.Minimized;

            // FindResource throws if the window's resources lack this storyboard.
            _loadingAnimation = (Storyboard)this.FindResource("LoadingAnimation");

            LoadRememberedUsername();
            StartLogoAnimation();
        }

        /// <summary>
        /// Returns true only when Remember me is set, both stored fields are non-empty and
        /// decryption succeeds. Any exception, such as bad Base64 or data protected under another
        /// Windows user, clears all three settings and returns false.
        /// </summary>
        public static bool TryLoadAndDecryptCredentials(out string username, out string password)
        {
            username = null;
            password = null;
            try
            {
                if (Properties.Settings.Default.RememberMe && !string.IsNullOrEmpty(Properties.Settings.Default.Username) && !string.IsNullOrEmpty(Properties.Settings.Default.Password))
                {
                    username = Properties.Settings.Default.Username;
                    // CurrentUser scope means only the same Windows account can decrypt what
                    // EncryptAndSaveCredentials stored.
                    byte[] decryptedBytes = ProtectedData.Unprotect(Convert.FromBase64String(Properties.Settings.Default.Password), Entropy, DataProtectionScope.CurrentUser);
                    password = Encoding.UTF8.GetString(decryptedBytes);
                    return true;
                }
            }
            catch (Exception)
            {
                Properties.Settings.Default.Username = string.Empty;
                Properties.Settings.Default.Password = string.Empty;
                Properties.Settings.Default.RememberMe = false;
                Properties.Settings.Default.Save();
            }
            return false;
        }

        private void EncryptAndSaveCredentials(string username, string password)
        {
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked and
            // clears the stored credentials.
            if (RememberMeCheckBox.IsChecked == true)
            {
                Properties.Settings.Default.Username = username;
                byte[] encryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
                Properties.Settings.Default.Password = Convert.ToBase64String(encryptedBytes);
                Properties.Settings.Default.RememberMe = true;
            }
            else
            {
                Properties.Settings.Default.Username = string.Empty;
                Properties.Settings.Default.Password = string.Empty;
                Properties.Settings.Default.RememberMe = false;
            }
            Properties.Settings.Default.Save();
        }

        private void OpenUrlInBrowser(string url)
        {
            try
            {
                // UseShellExecute is needed so the URL opens in the default browser rather than
                // being started as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossibile aprire il link: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnForgotPasswordClicked(object sender, RoutedEventArgs e)
        {
            OpenUrlInBrowser("http://game-portal.example/launcher/recupero-password.php");
        }

        private void OnRegisterClicked(object sender, RoutedEventArgs e)
        {
            OpenUrlInBrowser("http://game-portal.example/launcher/registrazione.php");
        }

        /// <summary>
        /// The logo drifts between -5 and 5 pixels vertically, taking 3 seconds each way, forever.
        /// </summary>
        private void StartLogoAnimation()
        {
            var floatingAnimation = new DoubleAnimation
            {
                From = -5,
                To = 5,
                Duration = TimeSpan.FromSeconds(3),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            var transform = new TranslateTransform();
            LogoImage.RenderTransform = transform;
            transform.BeginAnimation(TranslateTransform.YProperty, floatingAnimation);
        }

        /// <summary>
        /// Only the username is restored, and the password box stays empty. Automatic login with
        /// the stored password happens in App, not here.
        /// </summary>
        private void LoadRememberedUsername()
        {
            if (Properties.Settings.Default.RememberMe && !string.IsNullOrEmpty(Properties.Settings.Default.Username))
            {
                UsernameTextBox.Text = Properties.Settings.Default.Username;
                RememberMeCheckBox.IsChecked = true;
            }
        }

        private async void OnLoginClicked(object sender, RoutedEventArgs e)
        {
            string username = UsernameTextBox.Text;
            string password = PasswordBox.Password;

            // Blank or whitespace-only fields are rejected without a request, but other values are
            // sent untrimmed.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                ShowStatusMessage("Inserisci username e password", true);
                return;
            }
            SetLoading(true);
            var loginResult = await _launcherCore.LoginAsync(username, password);

            // A null result is treated as a failed login and reported with the generic
            // connection-error message.
            if (loginResult?.status == "success")
            {
                LoggedInUsername = username;
                EncryptAndSaveCredentials(username, password);
                ShowStatusMessage("Accesso riuscito! Caricamento...", false);
                // The overlay stays visible during this one-second pause, so the form cannot be
                // resubmitted before the main window opens.
                await Task.Delay(1000);
                var mainWindow = new MainWindow();
                mainWindow.Show();
                this.Close();
            }
            else
            {
                SetLoading(false);
                ShowStatusMessage(loginResult?.message ?? "Errore di connessione.", true);
                StartShakeAnimation();
            }
        }

        private void ShowStatusMessage(string message, bool isError)
        {
            StatusText.Text = message;
            StatusText.Foreground = isError ? Brushes.Red : Brushes.Green;
        }


        /// <summary>
        /// Shows or hides the overlay and spinner, and enables or disables the six form controls
        /// together. The close and minimize buttons stay usable.
        /// </summary>
        private void SetLoading(bool isLoading)
        {
            if (isLoading)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // Controllable, with the spinner as target, so Stop on the same element can end it.
                _loadingAnimation.Begin(LoadingSpinner, true);
            }
            else
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                _loadingAnimation.Stop(LoadingSpinner);
            }

            bool isEnabled = !isLoading;
            LoginButton.IsEnabled = isEnabled;
            RegisterButton.IsEnabled = isEnabled;
            UsernameTextBox.IsEnabled = isEnabled;
            PasswordBox.IsEnabled = isEnabled;
            RememberMeCheckBox.IsEnabled = isEnabled;
            ForgotPasswordButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Each cycle is 50 ms out and 50 ms back, repeated 4 times, which shakes the panel for
        /// about 400 ms. Every call installs a new transform in place of the previous one.
        /// </summary>
        private void StartShakeAnimation()
        {
            var transform = new TranslateTransform();
            MainContentPanel.RenderTransform = transform;
            var shake = new DoubleAnimation
            {
                From = -10,
                To = 10,
                Duration = TimeSpan.FromMilliseconds(50),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(4)
            };
            transform.BeginAnimation(TranslateTransform.XProperty, shake);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter takes the same path as the login button, including its validation. While
            // loading, the disabled password box receives no keys, so this cannot start a second
            // request.
            if (e.Key == Key.Return)
            {
                OnLoginClicked(sender, e);
            }
        }
    }
}
