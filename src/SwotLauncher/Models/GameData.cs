using System.Collections.Generic;

namespace SwotLauncher.Models
{
    /// <summary>
    /// A game of the library as games.php serves it; property names are lower-case to match the
    /// JSON keys.
    /// </summary>
    public class GameData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public string coverImage { get; set; }
        public List<string> description { get; set; }
        public bool steam { get; set; }
        public long uncompressed_size { get; set; }
    }
}
