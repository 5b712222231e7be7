/*
 * Enumerates the launcher's game states, from verification and install through ready, error and
 * running.
 */
namespace SwotLauncher.Models
{
    public enum GameState
    {
        Verifying,
        NotInstalled,
        NeedsUpdate,
        NeedsRepair,
        ReadyToPlay,
        NeedsSteam,
        Downloading,
        Installing,
        Error,
        InEsecuzione
    }
}
