using System.Collections.Generic;

namespace SwotLauncher.Models
{
    /// <summary>
    /// A game's version as manifest.php serves it; also written as install.json once the game is
    /// installed.
    /// </summary>
    public class ServerManifest
    {
        public string version { get; set; }
        /// <summary>
        /// The game's program, relative to the game's folder.
        /// </summary>
        public string executable { get; set; }
        public List<ChunkInfo> chunks { get; set; } = new List<ChunkInfo>();
    }

    /// <summary>
    /// One downloadable ZIP holding part of the game's files; hash is its SHA-256 in hex.
    /// </summary>
    public class ChunkInfo
    {
        public string file { get; set; }
        public long size { get; set; }
        public string hash { get; set; }
    }
}
