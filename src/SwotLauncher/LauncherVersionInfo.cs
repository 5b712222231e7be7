/*
 * Plain data holder for a launcher version, its download URL and its changelog lines.
 */
using System.Collections.Generic;

namespace SwotLauncher
{
    public class LauncherVersionInfo
    {
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public List<string> changelog { get; set; }
    }
}
