/*
 * Runs the launcher as a single instance and tries a silent login with remembered credentials
 * before falling back to the login window. A named mutex detects a second copy, which warns the
 * user and shuts down. Otherwise stored credentials are decrypted and sent to the server, and only
 * a success status opens the main window directly.
 */
using System.Security.Cryptography;
using System.Windows;
using SwotLauncher.Core;
using SwotLauncher.Properties;
using System.Threading;

namespace SwotLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for as long as the process runs.
        /// </summary>
        private static Mutex _mutex = null;

        protected override async void OnStartup(StartupEventArgs e)
        {
            const string appName = "SwotLauncherUniqueInstance";
            bool createdNew;
            _mutex = new Mutex(true, appName, out createdNew);

            if (!createdNew)
            {
                MessageBox.Show("S.W.O.T Launcher è già in esecuzione.", "Applicazione già avviata", MessageBoxButton.OK, MessageBoxImage.Warning);
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);

            if (LoginWindow.TryLoadAndDecryptCredentials(out string username, out string password))
            {
                var launcherCore = new LauncherCore();
                var loginResult = await launcherCore.LoginAsync(username, password);

                // A null result or any other status falls through to the login window.
                if (loginResult != null && loginResult.status == "success")
                {
                    LoginWindow.LoggedInUsername = loginResult.username;
                    var mainWindow = new MainWindow();
                    mainWindow.Show();
                    return;
                }
            }

            var loginWindow = new LoginWindow();
            loginWindow.Show();
        }
    }
}
