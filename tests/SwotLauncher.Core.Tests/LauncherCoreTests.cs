/*
 * Runs LauncherCore end to end against the PlayHub server supplied by the fixture of the PlayHub
 * collection, over real HTTP and the real file system. xUnit builds a new instance for each test,
 * so each test gets a fresh LauncherCore pointed at its own temporary install folder, which
 * Dispose deletes. The server's passwords and online statuses persist across tests, so the tests
 * that change them either restore them or use a user that no other test here logs in with.
 * Installs always call GetLocalGameStatusAsync first, because the GameStatus it returns carries
 * the manifest that InstallOrUpdateGame downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SwotLauncher.Models;
using Xunit;

namespace SwotLauncher.Core.Tests
{
    /// <summary>
    /// Tests in one collection don't run in parallel, so other tests in it don't race over the
    /// shared server state or the environment variable set in CreateCoreWithoutServer.
    /// </summary>
    [Collection("PlayHub")]
    public class LauncherCoreTests : IDisposable
    {
        private readonly PlayHubFixture _playHub;
        /// <summary>
        /// A new GUID for each test instance keeps the installs of different tests apart.
        /// </summary>
        private readonly string _installPath = Path.Combine(Path.GetTempPath(), "SwotLauncherTests", Guid.NewGuid().ToString("N"));
        private readonly LauncherCore _core;

        public LauncherCoreTests(PlayHubFixture playHub)
        {
            _playHub = playHub;
            _core = new LauncherCore();
            // Keeps the test away from the saved or default install folder; this also clears
            // IsFirstRun.
            _core.UpdateInstallPath(_installPath);
        }

        public void Dispose()
        {
            // Tests that never install create no folder, hence the check.
            if (Directory.Exists(_installPath))
                Directory.Delete(_installPath, true);
        }

        [Fact]
        public async Task LoginAcceptsTheRightPasswordOnly()
        {
            // Relies on the server's user data holding mario with password1.
            var accepted = await _core.LoginAsync("mario", "password1");
            var refused = await _core.LoginAsync("mario", "sbagliata");

            Assert.Equal("success", accepted.status);
            Assert.Equal("mario", accepted.username);
            Assert.Equal("error", refused.status);
            Assert.False(string.IsNullOrEmpty(refused.message));
        }

        [Fact]
        public async Task ChangedPasswordIsTheOneThatLogsIn()
        {
            // luigi keeps the new password for the rest of the server's run; no other test here
            // logs luigi in.
            var changed = await _core.ChangePasswordAsync("luigi", "password2", "nuova-password");

            Assert.Equal("success", changed.status);
            Assert.Equal("error", (await _core.LoginAsync("luigi", "password2")).status);
            Assert.Equal("success", (await _core.LoginAsync("luigi", "nuova-password")).status);
        }

        [Fact]
        public async Task SupportTokenIsGivenToAKnownUserOnly()
        {
            Assert.False(string.IsNullOrEmpty(await _core.GenerateSupportAccessTokenAsync("mario")));
            // An unknown user gets an error answer without a token, which surfaces as null.
            Assert.Null(await _core.GenerateSupportAccessTokenAsync("sconosciuto"));
        }

        [Fact]
        public async Task OnlineStatusIsCountedInTotalAndPerGame()
        {
            await _core.SetUserOnlineStatus("mario", "ingame", "alpha");
            await _core.SetUserOnlineStatus("luigi", "launcher");

            // The 2 assumes no other user is online. The status call in the offline-core test
            // never reaches this server, so it doesn't add to the count.
            Assert.Equal(2, await _core.GetTotalOnlinePlayersAsync());
            // luigi's launcher status counts toward the total but not toward any game.
            Assert.Equal(1, await _core.GetOnlinePlayersAsync("alpha"));
            Assert.Equal(0, await _core.GetOnlinePlayersAsync("nova"));

            // Setting both users back to offline keeps them out of the counts of later tests.
            await _core.SetUserOnlineStatus("mario", "offline");
            await _core.SetUserOnlineStatus("luigi", "offline");
            Assert.Equal(0, await _core.GetTotalOnlinePlayersAsync());
        }

        [Fact]
        public async Task GameListComesFromTheServer()
        {
            var games = await _core.GetGameListAsync();

            // The order and the Steam flags are those of the game list the server returns.
            Assert.Equal(new[] { "alpha", "nova" }, games.Select(g => g.id));
            Assert.Equal(new[] { false, true }, games.Select(g => g.steam));
            Assert.NotEmpty(games[0].description);
        }

        [Fact]
        public async Task FreshGameInstallsWithProgressAndIsReadyToPlay()
        {
            var game = await GetGameAsync("alpha");
            var status = await _core.GetLocalGameStatusAsync(game);
            Assert.Equal(GameState.NotInstalled, status.State);
            // More than one chunk is needed to check that the percentage runs across chunks.
            Assert.True(status.ServerManifest.chunks.Count > 1);

            var progress = new RecordingProgress();
            await _core.InstallOrUpdateGame(game, status, progress, "mario");

            Assert.All(progress.Reports, r => Assert.Matches(@"(\d+)MB / (\d+)MB", r.Message));
            // The percentage runs over all chunks together.
            Assert.InRange(progress.Reports[0].Percentage, 1, 99);
            // The last buffer of the last chunk brings the count to the manifest total, which
            // gives exactly 100.
            Assert.Equal(100, progress.Reports.Last().Percentage);
            Assert.Equal(GameState.ReadyToPlay, (await _core.GetLocalGameStatusAsync(game)).State);
            // The finally block removes .download files after a successful install too, not only
            // after a failure.
            Assert.Empty(Directory.GetFiles(GameFolder(game), "*.download"));
        }

        [Fact]
        public async Task OlderInstalledVersionNeedsUpdate()
        {
            var game = await GetGameAsync("alpha");
            Directory.CreateDirectory(GameFolder(game));
            // The hand-written install.json has an old version and no chunks. The version check
            // runs before the executable check, so the missing start.sh doesn't affect the result.
            File.WriteAllText(Path.Combine(GameFolder(game), "install.json"), "{\"version\":\"0.9.0\",\"executable\":\"start.sh\"}");

            Assert.Equal(GameState.NeedsUpdate, (await _core.GetLocalGameStatusAsync(game)).State);
        }

        [Fact]
        public async Task MissingExecutableNeedsRepair()
        {
            var game = await InstallAsync("alpha");
            // start.sh is alpha's executable, as the offline test also asserts.
            File.Delete(Path.Combine(GameFolder(game), "start.sh"));

            Assert.Equal(GameState.NeedsRepair, (await _core.GetLocalGameStatusAsync(game)).State);
        }

        [Fact]
        public async Task ChunkWithWrongHashOrSizeIsRefusedAndGameStaysNotInstalled()
        {
            var game = await GetGameAsync("nova");
            var wrongHash = await _core.GetLocalGameStatusAsync(game);
            // Breaking chunks[1] lets the first chunk download and extract before the failure,
            // which shows that extracted files alone don't count as an install.
            wrongHash.ServerManifest.chunks[1].hash = new string('0', 64);
            // A second status call gives a separate manifest, so the hash change and the size
            // change are tested one at a time.
            var wrongSize = await _core.GetLocalGameStatusAsync(game);
            // One byte more than the server sends: the hash still matches, but the size check
            // fails.
            wrongSize.ServerManifest.chunks[1].size++;

            foreach (var status in new[] { wrongHash, wrongSize })
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => _core.InstallOrUpdateGame(game, status, null, "mario"));

                Assert.Empty(Directory.GetFiles(GameFolder(game), "*.download"));
                Assert.Equal(GameState.NotInstalled, (await _core.GetLocalGameStatusAsync(game)).State);
            }
        }

        [Fact]
        public async Task CancelStopsTheInstallAndLeavesNoChunk()
        {
            var game = await GetGameAsync("alpha");
            var status = await _core.GetLocalGameStatusAsync(game);
            // Report runs synchronously, so the cancel happens inside the first progress callback,
            // before the next read or write checks the token.
            var progress = new RecordingProgress { OnReport = _core.CancelDownload };

            // ThrowsAny also accepts TaskCanceledException or any other subclass, whichever the
            // cancelled call raises.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _core.InstallOrUpdateGame(game, status, progress, "mario"));

            Assert.Empty(Directory.GetFiles(GameFolder(game), "*.download"));
            Assert.Equal(GameState.NotInstalled, (await _core.GetLocalGameStatusAsync(game)).State);
        }

        [Fact]
        public async Task UninstallDeletesTheGameFolder()
        {
            var game = await InstallAsync("alpha");

            await _core.UninstallGameAsync(game);

            Assert.False(Directory.Exists(GameFolder(game)));
            // Deleting the folder removes install.json, which is what makes the game read as not
            // installed.
            Assert.Equal(GameState.NotInstalled, (await _core.GetLocalGameStatusAsync(game)).State);
        }

        [Fact]
        public async Task InstalledGameStartsInItsOwnFolder()
        {
            var game = await InstallAsync("nova");
            var manifest = (await _core.GetLocalGameStatusAsync(game)).ServerManifest;

            // Disposing the Process releases its handle; it doesn't stop the game.
            using var process = _core.LaunchGame(game, manifest);

            Assert.NotNull(process);
            // Waits at most ten seconds.
            Assert.True(process.WaitForExit(10000));
            // The stand-in game exits 0 only when its working folder holds its data file.
            Assert.Equal(0, process.ExitCode);

            await _core.UninstallGameAsync(game);
            // With the folder gone, Process.Start throws and LaunchGame gives null.
            Assert.Null(_core.LaunchGame(game, manifest));
        }

        [Fact]
        public async Task LauncherUpdateIsDownloadedWholeOrNotAtAll()
        {
            var manifest = (await _core.GetLocalGameStatusAsync(await GetGameAsync("alpha"))).ServerManifest;
            Directory.CreateDirectory(_installPath);
            string destination = Path.Combine(_installPath, "update.zip");
            // A game chunk is downloaded as the update file. The user parameter is added below, so
            // both calls share the rest of the URL.
            string url = $"{_playHub.ApiUrl}download.php?game=alpha&file={manifest.chunks[0].file}";
            var progress = new RecordingProgress();

            Assert.True(await _core.DownloadLauncherUpdate(url + "&user=mario", destination, progress, CancellationToken.None));
            // The file size matches the chunk's, so the whole body was written.
            Assert.Equal(manifest.chunks[0].size, new FileInfo(destination).Length);
            // Reaching 100 needs a Content-Length equal to the bytes written, since the reporter
            // divides by that header.
            Assert.Equal(100, progress.Reports.Last().Percentage);

            File.Delete(destination);
            // The unknown user is refused with an error status, which DownloadFileAsync turns into
            // an exception before creating the file.
            Assert.False(await _core.DownloadLauncherUpdate(url + "&user=sconosciuto", destination, progress, CancellationToken.None));
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public async Task WithoutServerEveryCallFallsBack()
        {
            var game = await InstallAsync("alpha");
            // It uses the same install folder, so the offline core can see the alpha just
            // installed.
            var offline = CreateCoreWithoutServer();
            offline.UpdateInstallPath(_installPath);

            // LoginAsync passes the missing answer on as null, unlike ChangePasswordAsync below.
            Assert.Null(await offline.LoginAsync("mario", "password1"));
            var changed = await offline.ChangePasswordAsync("mario", "password1", "altra");
            Assert.Equal(("error", "Errore di connessione."), (changed.status, changed.message));
            Assert.Null(await offline.GenerateSupportAccessTokenAsync("mario"));
            // This must not throw, even though nothing answers.
            await offline.SetUserOnlineStatus("mario", "launcher");
            Assert.Equal(0, await offline.GetTotalOnlinePlayersAsync());
            Assert.Equal(0, await offline.GetOnlinePlayersAsync("alpha"));
            Assert.Empty(await offline.GetGameListAsync());

            // An installed game still plays the version it has; one that is not installed can't be told.
            var installed = await offline.GetLocalGameStatusAsync(game);
            Assert.Equal(GameState.ReadyToPlay, installed.State);
            Assert.Equal("start.sh", installed.ServerManifest.executable);
            var notInstalled = await offline.GetLocalGameStatusAsync(await GetGameAsync("nova"));
            Assert.Equal(GameState.Error, notInstalled.State);
            Assert.False(string.IsNullOrEmpty(notInstalled.ErrorMessage));
        }

        /// <summary>
        /// Single throws if the id is missing or repeated, which fails the test at once.
        /// </summary>
        private async Task<GameData> GetGameAsync(string id)
        {
            return (await _core.GetGameListAsync()).Single(g => g.id == id);
        }

        private async Task<GameData> InstallAsync(string id)
        {
            var game = await GetGameAsync(id);
            // No progress is reported here, and the status is fetched fresh so the server's
            // current manifest is installed.
            await _core.InstallOrUpdateGame(game, await _core.GetLocalGameStatusAsync(game), null, "mario");
            return game;
        }

        private string GameFolder(GameData game)
        {
            return Path.Combine(_installPath, game.id);
        }

        /// <summary>
        /// A LauncherCore pointed at a loopback port where nothing listens.
        /// </summary>
        private LauncherCore CreateCoreWithoutServer()
        {
            // Port 0 lets the system pick a free port. Stopping the listener right away leaves
            // nothing listening there, so connections are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                // LauncherCore reads the variable only in its constructor, so setting it just
                // around construction is enough.
                Environment.SetEnvironmentVariable("SWOTLAUNCHER_API_URL", $"http://127.0.0.1:{port}/api/");
                return new LauncherCore();
            }
            finally
            {
                // Sets the variable to the fixture's URL, so cores built later in this run reach
                // the test server again.
                Environment.SetEnvironmentVariable("SWOTLAUNCHER_API_URL", _playHub.ApiUrl);
            }
        }

        /// <summary>
        /// Records each report as it comes, on the caller's thread.
        /// </summary>
        private sealed class RecordingProgress : IProgress<(string Message, int Percentage, double MBps)>
        {
            public List<(string Message, int Percentage, double MBps)> Reports { get; } = new List<(string Message, int Percentage, double MBps)>();
            /// <summary>
            /// Runs after each report is recorded; the cancel test uses it to cancel mid-download.
            /// </summary>
            public Action OnReport { get; set; }

            public void Report((string Message, int Percentage, double MBps) value)
            {
                Reports.Add(value);
                OnReport?.Invoke();
            }
        }
    }
}
