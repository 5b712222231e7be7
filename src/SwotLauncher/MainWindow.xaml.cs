/*
 * Runs the launcher's main window. On load it checks a version file, and if a newer launcher
 * exists it downloads the package, starts the updater executable and shuts down. Otherwise it
 * loads the game list and opens settings on first run or the library after that. Game data,
 * installs, launches and online status are delegated to a LauncherCore instance. This class keeps
 * the current view, the selected game and its status in fields that the detail view, action button
 * and refresh timer all read. Two flags, _isLauncherUpdating and _isDownloading, block view
 * changes and new actions while either kind of work runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using SwotLauncher.Core;
using SwotLauncher.Models;
using System.Security.Principal;
using Microsoft.Win32;
using System.Globalization;

namespace SwotLauncher
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Started fresh by SetupDownloadProgress at the start of each game download.
        /// </summary>
        private Stopwatch _downloadStopwatch;
        /// <summary>
        /// Replaced whole by the load and by RefreshGameList, never edited in place, so the library
        /// and the installed-game count always reflect the last successful fetch.
        /// </summary>
        private List<GameData> _gameList = new List<GameData>();
        private readonly LauncherCore _launcherCore;
        private GameData _selectedGame;
        /// <summary>
        /// The status of _selectedGame as last read from LauncherCore. Click handlers also
        /// overwrite its State locally (Downloading, InEsecuzione, Error) so the UI updates before
        /// the next real status read.
        /// </summary>
        private GameStatus _selectedGameStatus;
        /// <summary>
        /// The grid that SwitchView last made visible. Refresh and game-closed handlers compare
        /// against it to decide what to redraw.
        /// </summary>
        private Grid _activeView = null;
        /// <summary>
        /// The top navigation button that currently carries the active style. It is kept when
        /// SwitchView receives null, so the detail view leaves the previous tab highlighted.
        /// </summary>
        private Button _activeButton = null;
        private readonly DispatcherTimer _onlineStatusTimer;
        /// <summary>
        /// True while a game install or update runs. ActionButton_Click and the closing handler
        /// check it, and UpdateDetailViewUI sets it from the shown state.
        /// </summary>
        private bool _isDownloading = false;
        /// <summary>
        /// Set once a newer launcher is found. While it stays true, the view switches, refreshes
        /// and detail updates return early, so the update overlay stays in charge.
        /// </summary>
        private bool _isLauncherUpdating = false;
        private CancellationTokenSource _launcherUpdateCancellationTokenSource;
        /// <summary>
        /// Full path in the temp folder where the launcher package is saved. It is also passed to
        /// the updater as its first argument.
        /// </summary>
        private string _downloadedUpdatePath;
        /// <summary>
        /// The log folder sits under the user's Personal special folder. The log file inside it is
        /// only ever appended to, never rotated.
        /// </summary>
        private static readonly string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SwotLauncher");
        private static readonly string logFilePath = Path.Combine(logDirectory, "SwotLauncher_Log.txt");

        public MainWindow()
        {
            // InitializeComponent must run first, because the handlers wired below and the timer
            // touch named XAML elements.
            InitializeComponent();
            _launcherCore = new LauncherCore();
			// ActiveGameManager is static, so this subscription lasts as long as that class.
			// HandleGameClosed is how the hidden window comes back after a game exits.
			ActiveGameManager.GameClosed += HandleGameClosed;
            Loaded += OnMainWindowLoaded;
            this.Closing += MainWindow_Closing;

            _onlineStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Every 30 seconds the online counts are refreshed first and then the game list. Both
            // methods return at once while a launcher update is running. The timer is started only
            // at the end of OnMainWindowLoaded.
            _onlineStatusTimer.Tick += async (s, e) => { await RefreshOnlineData(); await RefreshGameList(); };
        }

        private void Log(string message)
        {
            // Logging must never break the caller, so any failure to create the folder or append
            // the line is swallowed and that message is lost.
            try
            {
                Directory.CreateDirectory(logDirectory);
                // Each call opens, appends to and closes the file, with one line per message
                // prefixed by the local time.
                File.AppendAllText(logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Picks a background source from the name. A null, empty or "background.png" value uses
        /// the embedded resource, a value starting with "http" is used as a full URL, and any other
        /// value is treated as a file name on the image API. For example, "cover1.jpg" becomes that
        /// name appended to the API's image path.
        /// </summary>
        private void SetBackground(string imageName)
        {
            try
            {
                ImageBrush backgroundBrush;

                if (string.IsNullOrEmpty(imageName) || imageName == "background.png")
                {
                    backgroundBrush = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resources/background.png"))) { Stretch = Stretch.UniformToFill, Opacity = 1.0 };
                }
                else if (imageName.StartsWith("http"))
                {
                    backgroundBrush = new ImageBrush(new BitmapImage(new Uri(imageName))) { Stretch = Stretch.UniformToFill, Opacity = 1.0 };
                }
                else
                {
                    backgroundBrush = new ImageBrush(new BitmapImage(new Uri($"https://playhub.example/api/img/{imageName}", UriKind.Absolute))) { Stretch = Stretch.UniformToFill, Opacity = 1.0 };
                }

                MainBackground.Background = backgroundBrush;
                Log($"Sfondo caricato: {imageName ?? "background.png"}");
            }
            catch (Exception ex)
            {
                Log($"Errore nel caricamento dello sfondo: {ex.Message}. Uso sfondo nero.");
                ResetToDefaultBackground();
            }
        }


        private void ResetToDefaultBackground()
        {
            MainBackground.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0a0e17"));
        }

        /// <summary>
        /// The startup order matters here. The launcher update check comes first, so a newer
        /// version can take over before any game data is loaded, and the timer starts last so it
        /// never refreshes an unloaded library.
        /// </summary>
        private async void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            Log("Finestra caricata. Avvio procedure iniziali.");
            // Called on every load, so the Windows Run entry always points at the path of the
            // executable now running.
            SetStartup(true);
            SetBackground("background.png");

            await CheckForLauncherUpdate();
            await InitializeWebViewsAsync();
            // A pending launcher update leaves the overlay up and skips the rest. The download
            // path either shuts the app down or clears this flag when it fails.
            if (_isLauncherUpdating) return;

            if (!this.IsLoaded) return; // Exit if window was closed during async operation

            try
            {
                // The file version is read from the executing assembly's file on disk. Single-file
                // or in-memory hosting can leave Location empty, and the catch covers that.
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                VersionLabel.Text = $"Versione {versionInfo.FileVersion}";
            }
            catch
            {
                VersionLabel.Text = "Versione N/A";
            }

            _gameList = await _launcherCore.GetGameListAsync();

            // The first-run branch sends the user to settings to pick an install folder before the
            // library is shown. It does not call PopulateLibrary, so the library stays empty until
            // the user opens that tab.
            if (_launcherCore.IsFirstRun)
            {
                SwitchView(SettingsView, TopSettingsButton); 
                MessageBox.Show("Benvenuto! Scegli una cartella per l'installazione dei giochi.", "Configurazione Iniziale", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SwitchView(LibraryView, TopLibraryButton); 
                PopulateLibrary();
            }

            // The first online refresh runs right away rather than waiting 30 seconds for the
            // first timer tick.
            await RefreshOnlineData();
            _onlineStatusTimer.Start();
        }

        private async Task InitializeWebViewsAsync()
        {
            try
            {
                // Both WebView2 controls share one environment, with its user data folder under
                // LocalApplicationData. Without this folder the browser data would go next to the
                // executable.
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwotLauncher");
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                // EnsureCoreWebView2Async must finish before CoreWebView2 is non-null, so Navigate
                // can only follow it.
                await AdWebView.EnsureCoreWebView2Async(environment);
                AdWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                AdWebView.CoreWebView2.Navigate("https://playhub.example/ads.html");

                await TwitchPlayerWebView.EnsureCoreWebView2Async(environment);
                TwitchPlayerWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                TwitchPlayerWebView.CoreWebView2.Navigate("https://player.twitch.tv/?channel=garsabex&parent=localhost&muted=true");
            }
            catch (Exception ex)
            {
                Log($"ERRORE WebView2: {ex.Message}");
                AdWebView.Visibility = Visibility.Collapsed;
                AdFallback.Visibility = Visibility.Visible;
                TwitchPlayerWebView.Visibility = Visibility.Collapsed; 
            }
        }

        /// <summary>
        /// Each visit to the library rebuilds every card, so install states and counts are re-read
        /// from LauncherCore.
        /// </summary>
        private void TopLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            SetBackground("background.png");
            SwitchView(LibraryView, sender as Button);
            PopulateLibrary();
        }

        private async void TopSupportButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the token request runs, so repeated clicks cannot
            // open several support pages. The finally block re-enables it even after the early
            // return below.
            this.TopSupportButton.IsEnabled = false;
            try
            {
                // A fresh token is requested for the logged-in user on every click and placed in
                // the support URL's query string.
                var accessToken = await _launcherCore.GenerateSupportAccessTokenAsync(LoginWindow.LoggedInUsername);

                if (string.IsNullOrEmpty(accessToken))
                {
                    MessageBox.Show("Impossibile connettersi al sistema di supporto.", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var supportUrl = $"https://playhub.example/supporto-client.php?token={accessToken}";
                // UseShellExecute opens the URL in the default browser, which a plain process
                // start cannot do on .NET Core.
                Process.Start(new ProcessStartInfo(supportUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossibile aprire il link di supporto: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                Log($"ERRORE Supporto: {ex.Message}");
            }
            finally
            {
                this.TopSupportButton.IsEnabled = true;
            }
        }

        private void TopSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ResetToDefaultBackground();
            SwitchView(SettingsView, sender as Button);
        }


        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            SetBackground("background.png");
            SwitchView(LibraryView, TopLibraryButton);
        }

        private async Task CheckForLauncherUpdate()
        {
            Log("Controllo aggiornamenti launcher...");
            try
            {
                var currentVersion = System.Windows.Application.ResourceAssembly.GetName().Version;
                string jsonUrl = "https://playhub.example/api/launcher_version.json";

                using var client = new HttpClient();
                string json = await client.GetStringAsync(jsonUrl);
                var versionInfo = JsonConvert.DeserializeObject<LauncherVersionInfo>(json);

                if (versionInfo != null && Version.TryParse(versionInfo.version, out var serverVersion))
                {
                    if (serverVersion > currentVersion)
                    {
                        // The flag is set before the download begins, so the timer and clicks
                        // cannot change views while the overlay is showing.
                        _isLauncherUpdating = true;
                        
                        ShowLauncherUpdateView(true, "Download aggiornamento in corso...");

                        // PREPARA IL PERCORSO DI DOWNLOAD PER L'UPDATER
                        string updateTempDir = Path.Combine(Path.GetTempPath(), "SwotLauncherUpdates");
                        // The package keeps the file name from the last segment of the download
                        // URL and goes into a fixed subfolder of the temp path, which is created
                        // if it is missing.
                        Directory.CreateDirectory(updateTempDir);
                        _downloadedUpdatePath = Path.Combine(updateTempDir, Path.GetFileName(versionInfo.downloadUrl));

                        // The download reports a tuple of status message, percentage and speed in
                        // MB/s, and each report is written to the overlay. A speed of zero or less
                        // shows a connecting message instead of a number.
                        var progress = new Progress<(string Message, int Percentage, double MBps)>(update =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                LauncherUpdateStatusText.Text = update.Message;
                                LauncherUpdateProgressBar.Value = update.Percentage;
                                LauncherUpdateProgressBar.Visibility = Visibility.Visible;
                                LauncherUpdateSpeedText.Text = update.MBps > 0 ? $"{update.MBps:F1} MB/s" : "Connessione...";
                            });
                        });

                        // The token source is kept in a field, but nothing in this window ever
                        // cancels it.
                        _launcherUpdateCancellationTokenSource = new CancellationTokenSource();
                        
                        // SCARICA L'ASSET
                        bool downloadSuccess = await _launcherCore.DownloadLauncherUpdate(versionInfo.downloadUrl, _downloadedUpdatePath, progress, _launcherUpdateCancellationTokenSource.Token);
                        
                        if (downloadSuccess)
                        {
                            string updaterExeName = "SwotLauncher.Updater.exe";
                            // The updater is expected next to the running launcher, and this same
                            // folder is what it will overwrite.
                            string currentLauncherDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                            string updaterExePath = Path.Combine(currentLauncherDir, updaterExeName);

                            // Without the updater the downloaded package cannot be applied, so the
                            // overlay is cleared and normal startup continues.
                            if (!File.Exists(updaterExePath))
                            {
                                MessageBox.Show("Componente di aggiornamento mancante.", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                                _isLauncherUpdating = false; 
                                ShowLauncherUpdateView(false, ""); 
                                return;
                            }

                            // Avvia l'updater, passandogli il percorso del pacchetto scaricato e della directory del launcher corrente
                            string updaterArgs = $"\"{_downloadedUpdatePath}\" \"{currentLauncherDir}\"";

                            // The updater in this program reads the first argument as the archive
                            // and the second as the install folder. Both are quoted so that paths
                            // with spaces survive. The updater waits for SwotLauncher.exe to exit
                            // and kills it if it is still running after about ten seconds.
                            Process.Start(updaterExePath, updaterArgs);
                            // Shutdown is requested so the updater can replace the executable. The
                            // awaiting OnMainWindowLoaded still resumes afterward, but
                            // _isLauncherUpdating stays true, so it returns right after the
                            // WebView setup.
                            System.Windows.Application.Current.Shutdown(); 
                        }
                        else
                        {
                            Dispatcher.Invoke(() => { LauncherUpdateStatusText.Text = "Aggiornamento Fallito."; LauncherUpdateProgressBar.Visibility = Visibility.Collapsed; });
                            MessageBox.Show("Impossibile scaricare l'aggiornamento.", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                            _isLauncherUpdating = false;
                            ShowLauncherUpdateView(false, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"ERRORE CRITICO CheckForLauncherUpdate: {ex}");
                _isLauncherUpdating = false;
                ShowLauncherUpdateView(false, "");
            }
        }


        #region NotifyIcon Handling

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// A double click on the tray icon restores the hidden window. Activate brings it to the
        /// front after Show.
        /// </summary>
        private void MyNotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            Show();
            this.WindowState = WindowState.Normal;
            Activate();
        }

        private void ShowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Show();
            this.WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// This is the real exit, since the window's own close only hides it. Awaiting the offline
        /// status lets that call finish before Shutdown ends the process.
        /// </summary>
        private async void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (LoginWindow.LoggedInUsername != null)
            {
                // Imposta lo stato su offline prima di chiudere
                await _launcherCore.SetUserOnlineStatus(LoginWindow.LoggedInUsername, "offline");
            }
            System.Windows.Application.Current.Shutdown();
        }

        #endregion

        /// <summary>
        /// Writes or removes the per-user Run value, so Windows starts the launcher at logon.
        /// OpenSubKey returns null if the key is missing, and the null-conditional calls then do
        /// nothing.
        /// </summary>
        private void SetStartup(bool enable)
        {
            try
            {
                string appName = "SwotLauncher";
                string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                using var key = Registry.CurrentUser.OpenSubKey(runKey, true);
                if (enable)
                    key?.SetValue(appName, Process.GetCurrentProcess().MainModule?.FileName);
                else
                    key?.DeleteValue(appName, false);
            }
            catch (Exception ex)
            {
                Log("ERRORE SetStartup: " + ex.Message);
            }
        }

		/// <summary>
		/// Handles the static game-closed event with the id of the game that exited. It restores
		/// the user's "launcher" presence, brings the window back, and refreshes whichever view
		/// could show that game's state.
		/// </summary>
		private async void HandleGameClosed(string gameId)
        {
            if (LoginWindow.LoggedInUsername != null)
            {
                await _launcherCore.SetUserOnlineStatus(LoginWindow.LoggedInUsername, "launcher", gameId);
            }

            Show();
            Activate();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            // The detail view is refreshed only when it is open on the same game that closed. This
            // clears any leftover download state and re-reads the real local status.
            if (_activeView == DetailView && _selectedGame?.id == gameId)
            {
                _isDownloading = false;
                if (DownloadProgressBar != null)
                {
                    DownloadProgressBar.Value = 0;
                }
                _selectedGameStatus = await _launcherCore.GetLocalGameStatusAsync(_selectedGame);
                UpdateDetailViewUI();
            }

            if (_activeView == LibraryView)
            {
                PopulateLibrary();
            }
        }

        #region UI & Data Logic

        /// <summary>
        /// Fills the settings panel. The free space uses integer division, so it is truncated to
        /// whole GiB; for example, 53,687,091,200 bytes shows as 50. A game counts as installed
        /// when an install.json file exists in its id folder under the install path.
        /// </summary>
        private void UpdateSystemInfo()
        {
            try
            {
                // If the install path has no root, GetPathRoot gives null and C: is used instead.
                // Any exception in this method sets all three fields to N/A.
                var driveInfo = new DriveInfo(Path.GetPathRoot(_launcherCore.GameInstallPath) ?? "C:\\");
                FreeSpaceText.Text = $"{driveInfo.AvailableFreeSpace / 1024 / 1024 / 1024} GB liberi";

                int installedCount = _gameList.Count(g => File.Exists(Path.Combine(_launcherCore.GameInstallPath, g.id, "install.json")));
                InstalledGamesText.Text = installedCount.ToString();

                LauncherVersionText.Text = System.Windows.Application.ResourceAssembly.GetName().Version?.ToString(3);
            }
            catch
            {
                LauncherVersionText.Text = "N/A";
                FreeSpaceText.Text = "N/A";
                InstalledGamesText.Text = "N/A";
            }
        }

        /// <summary>
        /// The overlay disables the main content and all three window buttons, so while it shows
        /// the window can be neither closed nor resized from its own chrome. Hiding the overlay
        /// re-enables them but does not reset its texts.
        /// </summary>
        private void ShowLauncherUpdateView(bool show, string statusMessage)
        {
            LauncherUpdateView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            MainLauncherContent.IsEnabled = !show;
            MinimizeButton.IsEnabled = !show;
            MaximizeButton.IsEnabled = !show;
            CloseButton.IsEnabled = !show;

            if (show)
            {
                LauncherUpdateTitleText.Text = "Aggiornamento Launcher";
                LauncherUpdateStatusText.Text = statusMessage;
                LauncherUpdateProgressBar.Value = 0;
                LauncherUpdateProgressBar.Visibility = Visibility.Visible;
                LauncherUpdateSpeedText.Text = "";
            }
        }

        private async Task RefreshOnlineData()
        {
            // Skipped during a launcher update so no network calls or UI writes compete with the
            // update overlay.
            if (_isLauncherUpdating) return;

            int totalOnlineCount = await _launcherCore.GetTotalOnlinePlayersAsync();
            // Counts are grouped with the it-IT culture, so 12345 shows as 12.345.
            OnlinePlayersText.Text = totalOnlineCount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));

            // Refreshes every existing card in place, without rebuilding the grid. UpdateCardData
            // is async void, so these calls run concurrently and are not awaited.
            foreach (var button in LibraryGrid.Children.OfType<Button>())
            {
                if (button.DataContext is GameCardViewModel viewModel)
                {
                    UpdateCardData(viewModel);
                }
            }

            if (_activeView == DetailView && _selectedGame != null)
            {
                int gameSpecificOnlineCount = await _launcherCore.GetOnlinePlayersAsync(_selectedGame.id);
                PlayersCount.Text = gameSpecificOnlineCount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));
            }

            if (LoginWindow.LoggedInUsername != null)
            {
                // The status is reset to "launcher" only when no listed game is running, so a live
                // game's "ingame" status is not overwritten by the 30-second timer.
                if (!_gameList.Any(g => ActiveGameManager.IsGameRunning(g.id)))
                {
                    await _launcherCore.SetUserOnlineStatus(LoginWindow.LoggedInUsername, "launcher");
                }
            }
        }
        /// <summary>
        /// Replaces the in-memory list only when the server's list differs. It redraws only if the
        /// library is on screen; a changed list reaches the other views the next time they read
        /// _gameList.
        /// </summary>
        private async Task RefreshGameList()
        {
            if (_isLauncherUpdating) return;

            var latestGameList = await _launcherCore.GetGameListAsync();
            // A null or empty result is ignored, so a failed fetch keeps the current library
            // instead of wiping it.
            if (latestGameList == null || !latestGameList.Any())
            {
                return;
            }

            // Confronta la lista appena scaricata con quella in memoria.
            // Lo facciamo confrontando la loro rappresentazione JSON.
            var currentListJson = JsonConvert.SerializeObject(_gameList);
            // Comparing serialized JSON catches any change in any field or in the order of the
            // games, without needing equality on GameData.
            var newListJson = JsonConvert.SerializeObject(latestGameList);

            if (currentListJson != newListJson)
            {
                Log("Rilevata una modifica nella lista dei giochi. Aggiorno la libreria...");
                _gameList = latestGameList;
                
                // Se l'utente sta guardando la libreria, la ridisegniamo per mostrare le modifiche.
                if (_activeView == LibraryView)
                {
                    PopulateLibrary();
                }
            }
        }

        /// <summary>
        /// Shows exactly one of the three views and records it in _activeView. It does nothing
        /// during a launcher update.
        /// </summary>
        private void SwitchView(Grid viewToShow, Button buttonToActivate)
        {
            if (_isLauncherUpdating) return;

            LibraryView.Visibility = Visibility.Collapsed;
            DetailView.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            viewToShow.Visibility = Visibility.Visible;
            _activeView = viewToShow;

            if (_activeButton != null)
            {
                // The previous button gets the normal style back before the new one is styled.
                // Passing null skips the second step and leaves _activeButton unchanged.
                _activeButton.Style = (Style)FindResource("TopNavButton");
            }
            if (buttonToActivate != null)
            {
                buttonToActivate.Style = (Style)FindResource("ActiveTopNavButton");
                _activeButton = buttonToActivate;
            }

            // Opening settings reloads the install path and system info, and clears all password
            // fields and the status message each time.
            if (viewToShow == SettingsView)
            {
                PathInput.Text = _launcherCore.GameInstallPath;
                NicknameText.Text = $"Account: {LoginWindow.LoggedInUsername}";
                PasswordStatusText.Text = "";
                CurrentPasswordBox.Clear();
                NewPasswordBox.Clear();
                ConfirmNewPasswordBox.Clear();
                UpdateSystemInfo();
            }
        }

        /// <summary>
        /// Both fields are checked locally before any request: the current and new passwords must
        /// be non-blank, and the new one must match its confirmation. A blank confirmation passes
        /// the first check but fails the match.
        /// </summary>
        private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var current = CurrentPasswordBox.Password;
            var newPass = NewPasswordBox.Password;
            var confirmPass = ConfirmNewPasswordBox.Password;

            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(newPass))
            {
                PasswordStatusText.Text = "Per favore, compila tutti i campi.";
                return;
            }

            if (newPass != confirmPass)
            {
                PasswordStatusText.Text = "Le nuove password non coincidono.";
                return;
            }

            PasswordStatusText.Text = "Aggiornamento in corso...";
            var response = await _launcherCore.ChangePasswordAsync(LoginWindow.LoggedInUsername, current, newPass);

            // Only the "success" status clears the boxes. The server's message is shown either
            // way.
            if (response.status == "success")
            {
                PasswordStatusText.Text = response.message;
                CurrentPasswordBox.Clear();
                NewPasswordBox.Clear();
                ConfirmNewPasswordBox.Clear();
            }
            else
            {
                PasswordStatusText.Text = response.message;
            }
        }

        /// <summary>
        /// Rebuilds the grid from scratch with one styled Button per game. Each button's
        /// DataContext is a GameCardViewModel that the card template binds to.
        /// </summary>
        private void PopulateLibrary(bool onlyInstalled = false)
        {
            LibraryGrid.Children.Clear();
            var gamesToShow = _gameList;
            // The count shown in the header is the full list, since gamesToShow is the whole
            // _gameList.
            LibraryGameCountText.Text = $"({gamesToShow.Count} giochi)";

            if (!gamesToShow.Any())
            {
                LibraryGrid.Children.Add(new TextBlock { Text = "Nessun gioco trovato.", Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 16 });
                return;
            }

            foreach (var game in gamesToShow)
            {
                var viewModel = new GameCardViewModel(game);
                var gameCard = new Button { Style = (Style)FindResource("FuturisticGameCard"), DataContext = viewModel };
                // The lambda captures this iteration's game, so each card opens its own detail
                // view.
                gameCard.Click += (s, e) => ShowDetailView(game);
                LibraryGrid.Children.Add(gameCard);

                // The card is added first and then filled asynchronously, so it appears with
                // default texts until the player count and local status arrive.
                UpdateCardData(viewModel);
            }
        }

        /// <summary>
        /// Async void, so exceptions from LauncherCore here are not caught by any caller. It sets
        /// the card's player count and maps its local state to status and action texts; any state
        /// other than the two handled ones shows as not installed.
        /// </summary>
        private async void UpdateCardData(GameCardViewModel viewModel)
        {
            if (viewModel == null) return;

            int gamePlayerCount = await _launcherCore.GetOnlinePlayersAsync(viewModel.id);
            viewModel.OnlinePlayersText = $"{gamePlayerCount:N0} Giocatori";

            var status = await _launcherCore.GetLocalGameStatusAsync(viewModel.Game);

            switch (status.State)
            {
                case GameState.ReadyToPlay:
                    viewModel.StatusText = "Stato: Installato";
                    viewModel.ActionText = "AVVIA";
                    break;
                case GameState.NeedsUpdate:
                    viewModel.StatusText = "Stato: Aggiornamento";
                    viewModel.ActionText = "AGGIORNA";
                    break;
                default:
                    viewModel.StatusText = "Stato: Non Installato";
                    viewModel.ActionText = "INSTALLA";
                    break;
            }
        }

        /// <summary>
        /// Fills the static details first and switches view. It then chooses the state from the
        /// first matching case: a running game, the game already downloading, or a fresh status
        /// read from LauncherCore.
        /// </summary>
        private async void ShowDetailView(GameData game)
        {
            if (_isLauncherUpdating) return;
            _selectedGame = game;
            GameTitle.Text = game.name;

            if (game.description != null && game.description.Any())
            {
                DescriptionTextBox.Text = string.Join(Environment.NewLine, game.description);
            }
            else
            {
                DescriptionTextBox.Text = "Nessuna descrizione disponibile per questo gioco.";
            }

            // A null or malformed cover URL throws in the Uri constructor and leaves the cover
            // empty.
            try { CoverImage.ImageSource = new BitmapImage(new Uri(game.coverImage)); }
            catch { CoverImage.ImageSource = null; }

            SwitchView(DetailView, null);

            // For a running game, only the existing status object is changed to InEsecuzione. If
            // no status was loaded yet, UpdateDetailViewUI returns early because
            // _selectedGameStatus is null.
            if (ActiveGameManager.IsGameRunning(game.id))
            {
                if (_selectedGameStatus != null)
                {
                    _selectedGameStatus.State = GameState.InEsecuzione;
                }
                UpdateDetailViewUI();

                int playerCount = await _launcherCore.GetOnlinePlayersAsync(game.id);
                PlayersCount.Text = playerCount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));

                return;
            }
            if (_isDownloading)
            {
                // _selectedGame has already been set to game above, so this comparison holds
                // whenever a download is in progress.
                if (_selectedGame?.id == game.id)
                {
                    _selectedGameStatus.State = GameState.Downloading;
                    UpdateDetailViewUI();
                    return;
                }
            }

            // The button stays disabled until the real status arrives. UpdateDetailViewUI then
            // enables it again.
            ActionButton.IsEnabled = false;
            _selectedGameStatus = await _launcherCore.GetLocalGameStatusAsync(game);
            UpdateDetailViewUI();

            int playersOnline = await _launcherCore.GetOnlinePlayersAsync(game.id);
            PlayersCount.Text = playersOnline.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));
        }

        /// <summary>
        /// Values below 1000 MB print as whole MB; larger ones switch to GB with one decimal in
        /// it-IT format. For example, 1,572,864,000 bytes is 1500 MB, which prints as "1,5 GB".
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes < 0) return "N/A";
            double mb = bytes / 1024.0 / 1024.0;
            if (mb < 1000) return $"{mb:F0} MB";
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            return $"{gb.ToString("F1", new System.Globalization.CultureInfo("it-IT"))} GB";
        }

        /// <summary>
        /// Turns the selected game's state into the detail view's status text, action button,
        /// uninstall visibility and download panel. The Steam override here mirrors the one in
        /// ActionButton_Click, so the button label and the click behaviour agree.
        /// </summary>
        private void UpdateDetailViewUI()
        {
            if (_selectedGame == null || _selectedGameStatus == null || _isLauncherUpdating)
                return;
            var state = _selectedGameStatus.State;
            ActionButton.IsEnabled = true;

            // A Steam game that is ready to play is shown as needing Steam only while Steam is not
            // running. The stored status is left unchanged.
            if (_selectedGame.steam && state == GameState.ReadyToPlay && !_launcherCore.IsSteamRunning())
                state = GameState.NeedsSteam;

            // Uninstall is offered for the listed states and hidden for Downloading, NeedsSteam,
            // Error and any other state.
            UninstallButton.Visibility = state == GameState.NotInstalled ||
                                         state == GameState.NeedsUpdate ||
                                         state == GameState.NeedsRepair ||
                                         state == GameState.ReadyToPlay ||
                                         state == GameState.InEsecuzione
                                         ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            InstallSize.Text = "";
            if (_selectedGameStatus.ServerManifest != null)
            {
                // The size shown prefers the game's uncompressed_size, and falls back to the sum
                // of the manifest's chunk sizes when that is zero or less. Nothing is shown when
                // both are zero.
                long serverSize = _selectedGameStatus.ServerManifest.chunks.Sum(c => c.size);
                long uncompressedSize = _selectedGame.uncompressed_size;
                long displaySize = uncompressedSize > 0 ? uncompressedSize : serverSize;
                if (displaySize > 0)
                    InstallSize.Text = FormatSize(displaySize);
            }

            GameStatusText.Text = state switch
            {
                GameState.ReadyToPlay => "Pronto",
                GameState.NotInstalled => "Non installato",
                GameState.NeedsUpdate => "Aggiornamento disponibile",
                GameState.NeedsRepair => "Riparazione necessaria",
                GameState.NeedsSteam => "Avvia Steam",
                GameState.Downloading => "Download in corso",
                GameState.InEsecuzione => "In Esecuzione",
                _ => state.ToString()
            };

            // Running, downloading and error states disable the button. Every other state leaves
            // it enabled as set above.
            switch (state)
            {
                case GameState.NotInstalled:
                    ActionButton.Content = "📥 INSTALLA";
                    break;
                case GameState.NeedsUpdate:
                case GameState.NeedsRepair:
                    ActionButton.Content = "🔄 AGGIORNA";
                    break;
                case GameState.ReadyToPlay:
                    ActionButton.Content = "🎮 AVVIA";
                    break;
                case GameState.InEsecuzione:
                    ActionButton.Content = "IN ESECUZIONE";
                    ActionButton.IsEnabled = false;
                    break;
                case GameState.NeedsSteam:
                    ActionButton.Content = "🚀 AVVIA STEAM";
                    break;
                case GameState.Downloading:
                    ActionButton.Content = "DOWNLOAD IN CORSO...";
                    ActionButton.IsEnabled = false;
                    InstallSize.Text = "";
                    break;
                case GameState.Error:
                    ActionButton.Content = "❌ ERRORE";
                    ActionButton.IsEnabled = false;
                    break;
                default:
                    ActionButton.Content = state.ToString().ToUpper();
                    break;
            }

            // _isDownloading is derived from the shown state, so calling this method with any
            // other state clears the flag.
            _isDownloading = state == GameState.Downloading;
            DownloadPanel.Visibility = _isDownloading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            CancelButton.Visibility = _isDownloading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // Avvia il cronometro del download
        private void SetupDownloadProgress()
        {
            _downloadStopwatch = Stopwatch.StartNew();
        }


        /// <summary>
        /// Progress callbacks can arrive from any thread, so all the writes are marshalled to the
        /// UI thread with Dispatcher.Invoke.
        /// </summary>
        private void UpdateDownloadProgress(string message, int percentage, double mbps)
        {
            Dispatcher.Invoke(() =>
            {
                DownloadProgressBar.Value = percentage;
                PercentageText.Text = $"{percentage}%";
                
                UpdateDownloadInfo(message, percentage, mbps); 
                
                SpeedText.Text = mbps > 0 ? $"{mbps:F1} MB/s" : "Connessione...";
            });
        }



        // Metodo per aggiornare le info sul download
        private void UpdateDownloadInfo(string message, int percentage, double currentSpeed)
        {
            try
            {
                // The sizes are parsed from the progress message, which must contain text of the
                // form "350MB / 2048MB". Messages without it leave the size and time texts
                // unchanged.
                var match = System.Text.RegularExpressions.Regex.Match(message, @"(\d+)MB / (\d+)MB");

                if (match.Success)
                {
                    double downloadedMB = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    double totalMB = double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);

                    // A total below 1000 MB is shown in MB; otherwise both values are divided by
                    // 1024. For example, 350 and 2048 show as "0,3 / 2,0 GB".
                    if (totalMB < 1000) { FileSizeText.Text = $"{downloadedMB:F0} / {totalMB:F0} MB"; }
                    else
                    {
                        double downloadedGB = downloadedMB / 1024.0;
                        double totalGB = totalMB / 1024.0;
                        FileSizeText.Text = $"{downloadedGB.ToString("F1", new CultureInfo("it-IT"))} / {totalGB.ToString("F1", new CultureInfo("it-IT"))} GB";
                    }

                    // The estimate is the remaining MB divided by the current speed. For example,
                    // 1698 MB left at 12.5 MB/s is 135.84 s, which shows as "2m".
                    if (currentSpeed > 0 && percentage > 0)
                    {
                        double remainingMB = totalMB - downloadedMB;
                        double remainingSeconds = remainingMB / currentSpeed;
                        TimeRemainingText.Text = FormatTimeRemaining(remainingSeconds);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Errore UpdateDownloadInfo: {ex.Message}");
            }
        }

        /// <summary>
        /// Non-finite or non-positive input shows "--". Below a minute the value is shown in whole
        /// seconds, below an hour in whole minutes, and above that in hours with one decimal.
        /// </summary>
        private string FormatTimeRemaining(double seconds)
        {
            if (double.IsInfinity(seconds) || double.IsNaN(seconds) || seconds <= 0) return "--";
            if (seconds < 60) return $"{seconds:F0}s";
            if (seconds < 3600) return $"{seconds / 60:F0}m";
            return $"{seconds / 3600:F1}h";
        }

        /// <summary>
        /// Acts on the selected game's state. Installs and updates lock the UI while LauncherCore
        /// downloads, a launch hides the window once a process is registered, and NeedsSteam starts
        /// Steam. The entry guard keeps the handler from running twice while a download is active.
        /// </summary>
        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedGame == null || _selectedGameStatus == null || _isLauncherUpdating || _isDownloading) return;

            var state = _selectedGameStatus.State;

            if (_selectedGame.steam && state == GameState.ReadyToPlay && !_launcherCore.IsSteamRunning())
                state = GameState.NeedsSteam;

            try
            {
                switch (state)
                {
                    case GameState.NotInstalled:
                    case GameState.NeedsUpdate:
                    case GameState.NeedsRepair:
                        // The flag and UI lock are set before the await, so clicks, tab changes
                        // and closing see a download in progress at once.
                        _isDownloading = true;
                        SetUIInteraction(false);
                        _selectedGameStatus.State = GameState.Downloading;
                        UpdateDetailViewUI();

                        SetupDownloadProgress();

                        var progress = new Progress<(string Message, int Percentage, double MBps)>(update =>
                        {
                            UpdateDownloadProgress(update.Message, update.Percentage, update.MBps); 
                        });
                        // Progress is created on the UI thread and forwards every report to
                        // UpdateDownloadProgress. The status is re-read in finally once this
                        // returns or throws.
                        await _launcherCore.InstallOrUpdateGame(_selectedGame, _selectedGameStatus, progress, LoginWindow.LoggedInUsername);
                        break;

                    case GameState.ReadyToPlay:
                        // Marked running before the launch, so the button is disabled while the
                        // process starts.
                        _selectedGameStatus.State = GameState.InEsecuzione;
                        UpdateDetailViewUI();

                        // The status call and process start run off the UI thread. The result is
                        // handled back on the dispatcher, because the game registry and window
                        // calls need it.
                        await Task.Run(async () =>
                        {
                            await _launcherCore.SetUserOnlineStatus(LoginWindow.LoggedInUsername, "ingame", _selectedGame.id);
                            
                            Process gameProcess = _launcherCore.LaunchGame(_selectedGame, _selectedGameStatus.ServerManifest);

                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (gameProcess != null)
                                {
                                    // Registering the process lets ActiveGameManager raise
                                    // GameClosed later, which shows this hidden window again.
                                    ActiveGameManager.RegisterGameProcess(_selectedGame.id, gameProcess); 
                                    this.Hide();
                                }
                                else
                                {
                                    // On a failed launch the presence is reset to "launcher"
                                    // without waiting, and the error state is shown.
                                    Task.Run(async () => await _launcherCore.SetUserOnlineStatus(LoginWindow.LoggedInUsername, "launcher"));

                                    _selectedGameStatus.State = GameState.Error;
                                    _selectedGameStatus.ErrorMessage = "Impossibile avviare il gioco.";
                                    UpdateDetailViewUI();
                                }
                            });
                        });
                        break;

                    case GameState.NeedsSteam:
                        // After starting Steam the handler waits two seconds before finally
                        // re-reads the status. Steam may still not be detected by then, in which
                        // case the button keeps showing the Steam prompt.
                        _launcherCore.LaunchSteam();
                        await Task.Delay(2000);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                Log("Download annullato.");
            }
            catch (Exception ex)
            {
                Log($"ERRORE ActionButton: {ex}");
                _selectedGameStatus.State = GameState.Error;
                _selectedGameStatus.ErrorMessage = ex.Message;
                UpdateDetailViewUI();
            }
            finally
            {
                // The launch path is skipped because it manages its own state, and re-reading the
                // status here would replace InEsecuzione. Every other path unlocks the UI and
                // refreshes from disk.
                if (state != GameState.ReadyToPlay)
                {
                    _isDownloading = false;
                    SetUIInteraction(true);
                    _selectedGameStatus = await _launcherCore.GetLocalGameStatusAsync(_selectedGame);
                    UpdateDetailViewUI();
                }
            }
        }


        /// <summary>
        /// Asks LauncherCore to cancel, then unlocks the UI at once without waiting for the install
        /// call to end. When that call ends, the finally block in ActionButton_Click refreshes the
        /// status again.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _launcherCore.CancelDownload();
            _isDownloading = false;
            SetUIInteraction(true);
        }

        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedGame == null || _isLauncherUpdating) return;

            if (MessageBox.Show($"Disinstallare {_selectedGame.name}?", "Conferma", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The view is switched away from the detail page before removal, so it no longer
                // shows the game being uninstalled. The library is rebuilt afterward to show the
                // new state.
                SwitchView(LibraryView, TopLibraryButton);
                await _launcherCore.UninstallGameAsync(_selectedGame);
                PopulateLibrary();
            }
        }

        /// <summary>
        /// Only changes where future installs go. The folder is created, the path is saved under
        /// the user's registry key, and LauncherCore is updated; existing games are not moved.
        /// </summary>
        private void SavePathButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newPath = PathInput.Text;
                if (string.IsNullOrWhiteSpace(newPath)) return;
                Directory.CreateDirectory(newPath);
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SwotLauncher")) key?.SetValue("GameInstallPath", newPath);
                _launcherCore.UpdateInstallPath(newPath);
                MigrationStatusText.Text = "Percorso salvato.";
            }
            catch (Exception ex) { MigrationStatusText.Text = "Errore: " + ex.Message; }
        }

        /// <summary>
        /// Migration needs an elevated process. Without administrator rights, the user can relaunch
        /// the executable with the "runas" verb, and this instance then shuts down.
        /// </summary>
        private void MigrateButton_Click(object sender, RoutedEventArgs e)
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                if (MessageBox.Show("Permessi di amministratore richiesti. Riavviare il launcher?", "Permessi Richiesti", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try
                    {
                        var exePath = Process.GetCurrentProcess().MainModule.FileName;
                        // If the elevation prompt is declined, Process.Start throws and the
                        // current instance keeps running.
                        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, Verb = "runas" });
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception ex) { MessageBox.Show("Impossibile riavviare: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            }
            else { PerformMigration(); }
        }

        /// <summary>
        /// Copies the whole old install folder into the new path, then deletes the old folder. The
        /// new path is adopted only when both steps succeed.
        /// </summary>
        private async void PerformMigration()
        {
            if (_isLauncherUpdating) return;

            string oldPath = _launcherCore.GameInstallPath;
            string newPath = PathInput.Text;
            // The paths are compared case-insensitively, so "D:\Games" and "d:\games" count as the
            // same folder and are rejected.
            if (string.IsNullOrWhiteSpace(newPath) || newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
            {
                MigrationStatusText.Text = "Nuovo percorso non valido.";
                return;
            }
            // A new folder that already has content needs confirmation, because copied files
            // overwrite any with the same name.
            if (Directory.Exists(newPath) && Directory.EnumerateFileSystemEntries(newPath).Any() && MessageBox.Show("La cartella non è vuota. Continuare?", "Attenzione", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) return;

            MigrateButton.IsEnabled = false;
            SavePathButton.IsEnabled = false;
            MigrationStatusText.Text = "Migrazione in corso...";
            // Runs on a worker thread so the window stays responsive. A missing old folder counts
            // as success with nothing to copy, and errors are written to the status through the
            // dispatcher and return false.
            bool success = await Task.Run(() => { try { DirectoryInfo oldDir = new DirectoryInfo(oldPath); if (!oldDir.Exists) return true; DirectoryInfo newDir = new DirectoryInfo(newPath); CopyAll(oldDir, newDir); oldDir.Delete(true); return true; } catch (Exception ex) { Dispatcher.Invoke(() => MigrationStatusText.Text = "ERRORE: " + ex.Message); return false; } });
            // The new path is saved to LauncherCore and the registry only on success. On failure
            // the launcher keeps the old path, and the copies made so far stay in the new folder.
            if (success)
            {
                MigrationStatusText.Text = "Migrazione completata!";
                _launcherCore.UpdateInstallPath(newPath);
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SwotLauncher")) key?.SetValue("GameInstallPath", newPath);
            }
            // The buttons are re-enabled whatever the outcome.
            MigrateButton.IsEnabled = true;
            SavePathButton.IsEnabled = true;
        }

        /// <summary>
        /// Copies depth-first, overwriting files of the same name; files are copied before
        /// subfolders at each level. The target folder and every subfolder are created as needed.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target) { Directory.CreateDirectory(target.FullName); foreach (FileInfo fi in source.GetFiles()) fi.CopyTo(Path.Combine(target.FullName, fi.Name), true); foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) CopyAll(diSourceSubDir, target.CreateSubdirectory(diSourceSubDir.Name)); }

        /// <summary>
        /// Locks or unlocks navigation while a download runs. The reduced opacity on the main
        /// content shows the locked state.
        /// </summary>
        private void SetUIInteraction(bool isEnabled)
        {
            LibraryView.IsEnabled = isEnabled;
            TopLibraryButton.IsEnabled = isEnabled;
            TopSupportButton.IsEnabled = isEnabled;
            TopSettingsButton.IsEnabled = isEnabled;
            BackButton.IsEnabled = isEnabled; 
            MainLauncherContent.Opacity = isEnabled ? 1.0 : 0.7;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) {this.WindowState = WindowState.Minimized;}
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) {this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;}
        private void CloseButton_Click(object sender, RoutedEventArgs e) { this.Close(); }
        /// <summary>
        /// DragMove is called only while the left button is actually pressed, since it throws
        /// otherwise.
        /// </summary>
        private void OnMouseLeftButtonDownHandler(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed) this.DragMove(); }
        /// <summary>
        /// Closing never really closes the window, because e.Cancel is set on every path and the
        /// window is hidden instead. During a download the user must first agree to cancel it, or
        /// the window stays open.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isDownloading)
            {
                if (MessageBox.Show("Un download è in corso. Annullarlo e nascondere il launcher?", "Download in Corso", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Reuses the cancel handler, which accepts null sender and args since it reads
                    // neither.
                    CancelButton_Click(null, null);
                }
                else
                {
                    e.Cancel = true;
                    return;
                }
            }
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Opens the URL in the default browser through the shell. Failures only show a message and
        /// are not logged.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossibile aprire il link: {ex.Message}", "Errore");
            }
        }

        private void ContributoButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://playhub.example/contributo.php");
        }

        private void TwitchButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.twitch.tv/GarsaBex");
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://discord.gg/TUO_INVITO");
        }

        /// <summary>
        /// The same token flow as the top support button, with its own button disabled during the
        /// request and its own log label.
        /// </summary>
        private async void DescriptionSupportButton_Click(object sender, RoutedEventArgs e)
        {
            this.DescriptionSupportButton.IsEnabled = false;
            try
            {
                var accessToken = await _launcherCore.GenerateSupportAccessTokenAsync(LoginWindow.LoggedInUsername);

                if (string.IsNullOrEmpty(accessToken))
                {
                    MessageBox.Show("Impossibile connettersi al sistema di supporto.", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var supportUrl = $"https://playhub.example/supporto-client.php?token={accessToken}";
                Process.Start(new ProcessStartInfo(supportUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossibile aprire il link di supporto: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                Log($"ERRORE Supporto (Descrizione Gioco): {ex.Message}");
            }
            finally
            {
                this.DescriptionSupportButton.IsEnabled = true;
            }
        }

        #endregion
    }
}
