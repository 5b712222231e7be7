/*
 * Connects the launcher to its portal server and to the local disk. Account, status and
 * player-count calls go through PostAsync or GetJsonAsync, which give null when a request fails or
 * its answer can't be read; several callers turn that into an error answer, zero or an empty list.
 * Each game lives in a folder named by its id under GameInstallPath, which the constructor takes
 * from the registry or a default and UpdateInstallPath replaces. GetLocalGameStatusAsync compares
 * the install.json in that folder with the server's manifest, and the GameStatus it returns is
 * what InstallOrUpdateGame downloads from and what LaunchGame starts. Both downloads stream
 * through DownloadFileAsync, with CreateProgressReporter turning byte counts into throttled
 * reports, and CancelDownload stops the latest install through the token source the two methods
 * share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using SwotLauncher.Models;

namespace SwotLauncher.Core
{
    /// <summary>
    /// The launcher's work behind its windows: the portal API, the install folder, and each game's
    /// files and process.
    /// </summary>
    public class LauncherCore
    {
        private const string DefaultApiUrl = "https://playhub.example/api/";
        private const string InstallFileName = "install.json";
        /// <summary>
        /// 1,048,576 bytes; the megabyte figures in progress messages are byte counts divided by
        /// this and floored.
        /// </summary>
        private const long BytesPerMegabyte = 1024 * 1024;
        /// <summary>
        /// One client serves every instance and the static DownloadFileAsync; nothing here changes
        /// its default settings.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _apiUrl;
        /// <summary>
        /// Created anew by each InstallOrUpdateGame and cancelled by CancelDownload, so a cancel
        /// reaches only the install started last; it is null until the first install.
        /// </summary>
        private CancellationTokenSource _downloadCancellation;

        public string GameInstallPath { get; private set; }
        public bool IsFirstRun { get; private set; }

        public LauncherCore()
        {
            // SWOTLAUNCHER_API_URL points the launcher at another server, such as the stand-in in stubs/.
            string apiUrl = Environment.GetEnvironmentVariable("SWOTLAUNCHER_API_URL");
            _apiUrl = string.IsNullOrEmpty(apiUrl) ? DefaultApiUrl : apiUrl.TrimEnd('/') + "/";

            // MainWindow saves the chosen folder in this value; while it is missing the launcher is on its first run.
            string savedPath = null;
            // A failed registry read leaves savedPath null, and so does any platform but Windows;
            // the launcher then counts as on its first run and uses the default folder.
            try
            {
                if (OperatingSystem.IsWindows())
                    savedPath = Registry.CurrentUser.OpenSubKey(@"Software\SwotLauncher")?.GetValue("GameInstallPath") as string;
            }
            catch (Exception) { }

            // An empty saved value counts as missing too.
            IsFirstRun = string.IsNullOrEmpty(savedPath);
            GameInstallPath = IsFirstRun
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwotLauncher", "Games")
                : savedPath;
        }

        /// <summary>
        /// Changes the folder for this instance only and ends the first run; nothing is written to
        /// the registry here, and games under the old path are not moved.
        /// </summary>
        public void UpdateInstallPath(string path)
        {
            GameInstallPath = path;
            IsFirstRun = false;
        }

        public Task<ApiResponse> LoginAsync(string username, string password)
        {
            // Gives null rather than an error answer when the server can't be reached or its
            // answer can't be read; a refused login comes back as the server's own answer.
            return PostAsync("login.php", new Dictionary<string, string> { ["username"] = username, ["password"] = password });
        }

        public async Task<ApiResponse> ChangePasswordAsync(string username, string currentPassword, string newPassword)
        {
            var response = await PostAsync("change_password.php", new Dictionary<string, string>
            {
                ["username"] = username,
                ["current_password"] = currentPassword,
                ["new_password"] = newPassword
            });
            // Unlike LoginAsync, the caller here never gets null.
            return response ?? new ApiResponse { status = "error", message = "Errore di connessione." };
        }

        /// <summary>
        /// Null when the server refuses the user or does not answer.
        /// </summary>
        public async Task<string> GenerateSupportAccessTokenAsync(string username)
        {
            return (await PostAsync("support_token.php", new Dictionary<string, string> { ["username"] = username }))?.token;
        }

        /// <summary>
        /// status is launcher, ingame or offline; a failure is swallowed, since a timer calls this.
        /// </summary>
        public async Task SetUserOnlineStatus(string username, string status, string gameId = null)
        {
            // The answer is ignored. A null gameId is sent as an empty game field rather than
            // leaving the field out.
            await PostAsync("status.php", new Dictionary<string, string>
            {
                ["username"] = username,
                ["status"] = status,
                ["game"] = gameId ?? string.Empty
            });
        }

        public async Task<int> GetTotalOnlinePlayersAsync()
        {
            // A missing answer and a real zero both give 0.
            return (await GetJsonAsync<ApiResponse>("online.php"))?.count ?? 0;
        }

        public async Task<int> GetOnlinePlayersAsync(string gameId)
        {
            return (await GetJsonAsync<ApiResponse>($"online.php?game={Uri.EscapeDataString(gameId)}"))?.count ?? 0;
        }

        public async Task<List<GameData>> GetGameListAsync()
        {
            // An unreachable server gives an empty list rather than null, so callers can enumerate
            // the result without a check.
            return await GetJsonAsync<List<GameData>>("games.php") ?? new List<GameData>();
        }

        public async Task<GameStatus> GetLocalGameStatusAsync(GameData game)
        {
            string gameDirectory = GetGameDirectory(game);
            string installFile = Path.Combine(gameDirectory, InstallFileName);
            // No install.json means not installed. When present, it holds the manifest of the
            // version that last installed in full, as InstallOrUpdateGame writes it.
            ServerManifest installed = File.Exists(installFile) ? JsonConvert.DeserializeObject<ServerManifest>(File.ReadAllText(installFile)) : null;
            // GetJsonAsync also gives null for an error status, such as an unknown game id, so
            // that case takes the branch below too.
            ServerManifest server = await GetJsonAsync<ServerManifest>($"manifest.php?game={Uri.EscapeDataString(game.id)}");

            if (server == null)
            {
                // Without the server an installed game still plays the version it has.
                return installed != null
                    ? new GameStatus { State = GameState.ReadyToPlay, ServerManifest = installed }
                    : new GameStatus { State = GameState.Error, ErrorMessage = "Impossibile contattare il server." };
            }

            // The server's manifest is kept in every state, so an update or repair downloads the
            // server's version, not the installed one.
            var status = new GameStatus { State = GameState.ReadyToPlay, ServerManifest = server };
            // The checks stop at the first hit. For example, install.json at 0.9.0 against a
            // server at 1.0.0 gives NeedsUpdate even when the executable is gone. Versions are
            // compared as plain strings, so any difference, not only an older one, asks for an
            // update.
            if (installed == null)
                status.State = GameState.NotInstalled;
            else if (installed.version != server.version)
                status.State = GameState.NeedsUpdate;
            else if (!File.Exists(Path.Combine(gameDirectory, server.executable)))
                status.State = GameState.NeedsRepair;
            return status;
        }

        /// <summary>
        /// Downloads, checks and extracts every chunk of status.ServerManifest; install.json is
        /// written last, so an interrupted install is never taken for an installed game.
        /// </summary>
        public async Task InstallOrUpdateGame(GameData game, GameStatus status, IProgress<(string Message, int Percentage, double MBps)> progress, string username)
        {
            // Replaces the source that CancelDownload reads, so a cancel made before this call
            // doesn't carry over to this install.
            _downloadCancellation = new CancellationTokenSource();
            CancellationToken token = _downloadCancellation.Token;
            ServerManifest manifest = status.ServerManifest;
            string gameDirectory = GetGameDirectory(game);
            // The .download files are written inside this folder too, so it must exist before the
            // first chunk.
            Directory.CreateDirectory(gameDirectory);

            // Progress runs over the manifest's total, not each chunk's Content-Length. With
            // chunks of 3 MB and 1 MB, 512 KB into the second chunk reports 3.5 of 4 MB, which is
            // 87 %.
            long totalBytes = manifest.chunks.Sum(c => c.size);
            long doneBytes = 0;
            var report = CreateProgressReporter(progress);

            foreach (ChunkInfo chunk in manifest.chunks)
            {
                // Only the file name part of chunk.file is kept, so the temporary file stays
                // inside the game folder.
                string chunkPath = Path.Combine(gameDirectory, Path.GetFileName(chunk.file) + ".download");
                string url = $"{_apiUrl}download.php?game={Uri.EscapeDataString(game.id)}&file={Uri.EscapeDataString(chunk.file)}&user={Uri.EscapeDataString(username)}";
                try
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // The lambda reads doneBytes each time it runs, so it adds the bytes of chunks
                    // already finished; it ignores the Content-Length argument and uses
                    // totalBytes.
                    long chunkBytes = await DownloadFileAsync(url, chunkPath, hash, (read, _) => report(doneBytes + read, totalBytes), token);
                    // ToHexString gives upper-case hex, hence the case-insensitive match with the
                    // manifest's hash. A wrong size or hash throws before extraction, so nothing
                    // from that chunk reaches the game folder.
                    if (chunkBytes != chunk.size || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), chunk.hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Il file {chunk.file} è danneggiato: verifica non riuscita.");

                    // Overwriting is on so an update or repair can extract over files already
                    // there.
                    ZipFile.ExtractToDirectory(chunkPath, gameDirectory, true);
                    doneBytes += chunkBytes;
                }
                finally
                {
                    // Runs after success, bad data and cancel alike, so no .download file is left
                    // behind; File.Delete doesn't throw when the file was never created.
                    File.Delete(chunkPath);
                }
            }

            // During an update the old install.json stays until this line, so an interrupted
            // update still reads as NeedsUpdate.
            File.WriteAllText(Path.Combine(gameDirectory, InstallFileName), JsonConvert.SerializeObject(manifest));
        }

        public void CancelDownload()
        {
            // Has no effect before the first install, and none on an install that has already
            // ended.
            _downloadCancellation?.Cancel();
        }

        public Task UninstallGameAsync(GameData game)
        {
            // The folder is worked out before Task.Run, so a later change of GameInstallPath
            // doesn't redirect the delete.
            string gameDirectory = GetGameDirectory(game);
            return Task.Run(() =>
            {
                // A game that was never installed makes this a no-op. The recursive delete also
                // removes install.json, so the game then reads as not installed.
                if (Directory.Exists(gameDirectory))
                    Directory.Delete(gameDirectory, true);
            });
        }

        /// <summary>
        /// Null when the game can't be started.
        /// </summary>
        public Process LaunchGame(GameData game, ServerManifest manifest)
        {
            try
            {
                string gameDirectory = GetGameDirectory(game);
                // The working folder is the game's own, so files the game opens by relative path
                // resolve there. A missing executable makes Process.Start throw, and the catch
                // turns that into null.
                return Process.Start(new ProcessStartInfo(Path.Combine(gameDirectory, manifest.executable)) { WorkingDirectory = gameDirectory });
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsSteamRunning()
        {
            // Matches the process name without its extension; any process with that name counts.
            return Process.GetProcessesByName("steam").Length > 0;
        }

        public void LaunchSteam()
        {
            // Shell execution hands the steam: address to whatever handler is registered for it;
            // without it, Process.Start would look for a file by that name.
            Process.Start(new ProcessStartInfo("steam://open/main") { UseShellExecute = true });
        }

        /// <summary>
        /// True once the whole file is at destinationPath; on any failure or cancel, false and no
        /// partial file.
        /// </summary>
        public async Task<bool> DownloadLauncherUpdate(string url, string destinationPath, IProgress<(string Message, int Percentage, double MBps)> progress, CancellationToken cancellationToken)
        {
            try
            {
                // No hash is computed here. Progress uses the response's Content-Length as the
                // total, so without that header the percentage stays at 0.
                await DownloadFileAsync(url, destinationPath, null, CreateProgressReporter(progress), cancellationToken);
                return true;
            }
            catch (Exception)
            {
                // DownloadFileAsync has already closed its stream when the exception arrives here,
                // so the file can be deleted. An error status throws before File.Create, so in
                // that case no file exists at all.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);
                return false;
            }
        }

        private string GetGameDirectory(GameData game)
        {
            // game.id is used as a folder name as it stands.
            return Path.Combine(GameInstallPath, game.id);
        }

        /// <summary>
        /// Null when the server gives no answer or one that can't be read.
        /// </summary>
        private async Task<T> GetJsonAsync<T>(string path) where T : class
        {
            try
            {
                // GetStringAsync throws on an error status, so a 404 ends here as null, just like
                // a lost connection or bad JSON.
                return JsonConvert.DeserializeObject<T>(await _httpClient.GetStringAsync(_apiUrl + path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the form; the answer is read whatever its HTTP status, null when there is none.
        /// </summary>
        private async Task<ApiResponse> PostAsync(string path, Dictionary<string, string> form)
        {
            try
            {
                // Unlike GetJsonAsync, an error status doesn't throw here, so a refusal the server
                // words in JSON still reaches the caller.
                using var response = await _httpClient.PostAsync(_apiUrl + path, new FormUrlEncodedContent(form));
                return JsonConvert.DeserializeObject<ApiResponse>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Streams url into path, feeding hash and reporting (bytes written, Content-Length) as it goes.
        /// </summary>
        private static async Task<long> DownloadFileAsync(string url, string path, IncrementalHash hash, Action<long, long> onProgress, CancellationToken token)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to
            // disk instead of being buffered whole in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Download non riuscito (errore {(int)response.StatusCode}).");

            // A missing Content-Length is passed on as 0, which CreateProgressReporter shows as 0
            // %.
            long contentLength = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            // File.Create replaces any file already at path. It runs only after the status check,
            // so a refused download creates no file.
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long written = 0;
            int read;
            // The token is checked on each read and write, so a cancel surfaces as an
            // OperationCanceledException at the next buffer.
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token);
                // The hash covers exactly the bytes written to disk, in the same order.
                hash?.AppendData(buffer, 0, read);
                written += read;
                onProgress(written, contentLength);
            }
            // The count of bytes actually received, which the install compares with the manifest
            // size; it is not checked against Content-Length here.
            return written;
        }

        /// <summary>
        /// Reports "done MB / total MB" in whole megabytes, as MainWindow parses it, with the
        /// percentage and the speed measured since the start; only when a megabyte or a percent
        /// has passed, so the window is not flooded.
        /// </summary>
        private static Action<long, long> CreateProgressReporter(IProgress<(string Message, int Percentage, double MBps)> progress)
        {
            // Each reporter has its own clock and its own last values, so speed is averaged from
            // the reporter's creation, not per buffer.
            var stopwatch = Stopwatch.StartNew();
            // Starting below any real value makes the first call always report.
            long lastMegabytes = -1;
            int lastPercentage = -1;
            return (doneBytes, totalBytes) =>
            {
                // With a 10 MB total, 1,572,864 bytes gives 1 MB and 15 %, so it reports;
                // 1,600,000 bytes still gives 1 MB and 15 % and is skipped.
                long megabytes = doneBytes / BytesPerMegabyte;
                // Integer division floors, so 100 % appears only when doneBytes reaches
                // totalBytes.
                int percentage = totalBytes > 0 ? (int)(doneBytes * 100 / totalBytes) : 0;
                if (megabytes == lastMegabytes && percentage == lastPercentage)
                    return;
                lastMegabytes = megabytes;
                lastPercentage = percentage;
                double seconds = stopwatch.Elapsed.TotalSeconds;
                double mbps = seconds > 0 ? doneBytes / (double)BytesPerMegabyte / seconds : 0;
                progress?.Report(($"Scaricati {megabytes}MB / {totalBytes / BytesPerMegabyte}MB", percentage, mbps));
            };
        }
    }
}
