namespace SwotLauncher.Models
{
    public class GameStatus
    {
        public GameState State { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The server's manifest, or the installed one when the server gave no answer.
        /// </summary>
        public ServerManifest ServerManifest { get; set; }
    }
}
