using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace SwotLauncher
{
    /// <summary>
    /// Tracks one process per game id so the launcher can tell whether a game is still open and
    /// announce when it closes.
    /// </summary>
    public static class ActiveGameManager
    {
        private static readonly Dictionary<string, Process> RunningGames = new Dictionary<string, Process>();
        public static event Action<string> GameClosed;

        public static void RegisterGameProcess(string gameId, Process process)
        {
            if (!string.IsNullOrEmpty(gameId) && process != null)
            {
                // Registering the same id again replaces the earlier process; that process keeps
                // its own Exited handler, which then leaves the newer entry in place.
                lock (RunningGames) RunningGames[gameId] = process;
                TrackProcessExit(gameId, process);
            }
        }

        public static bool IsGameRunning(string gameId)
        {
            // The Exited handler changes the dictionary from a thread-pool thread, so every access
            // holds its lock.
            lock (RunningGames)
            {
                if (string.IsNullOrEmpty(gameId) || !RunningGames.TryGetValue(gameId, out var process)) return false;
                // Prunes entries whose process has exited but whose Exited handler has not yet removed
                // them.
                if (process.HasExited)
                {
                    RunningGames.Remove(gameId);
                    return false;
                }
                return true;
            }
        }

        private static void TrackProcessExit(string gameId, Process process)
        {
            // Without this the Process never raises Exited, and the entry would only be pruned by
            // IsGameRunning.
            process.EnableRaisingEvents = true;
            process.Exited += (s, args) =>
            {
                // Runs on a thread-pool thread, not the UI thread.
                bool replaced;
                lock (RunningGames)
                {
                    // A newer process registered under the same id keeps its entry, and its game
                    // is not reported closed.
                    replaced = RunningGames.TryGetValue(gameId, out var current) && current != process;
                    if (!replaced) RunningGames.Remove(gameId);
                }
                // Nothing else holds the process once its entry is gone.
                process.Dispose();
                if (!replaced && Application.Current != null)
                {
                    // Marshals to the UI thread so GameClosed subscribers can touch WPF controls
                    // directly.
                    Application.Current.Dispatcher.Invoke(() => GameClosed?.Invoke(gameId));
                }
            };
        }
    }
}
