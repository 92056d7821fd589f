using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace PvBorderless
{
    // The icons the lists show, taken from the exe files and kept for the life of the process.
    public static class IconCache
    {
        /// <summary>
        /// Exe name to its last known full path. MainForm fills it from running windows and saves it
        /// with the profiles, so a profile keyed by a bare exe name still finds its icon and its file.
        /// </summary>
        public static readonly Dictionary<string, string> PathOfExe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);

        // The icon of an exe, or null. Failures are not kept, so a game installed later gets its icon.
        public static Icon Get(string path)
        {
            Icon icon;
            if (path == null) return null;
            if (icons.TryGetValue(path, out icon)) return icon;
            if (!File.Exists(path)) return null;
            try { icon = Icon.ExtractAssociatedIcon(path); }
            catch { return null; }   // 読めないファイル・不正なパス
            if (icon != null) icons[path] = icon;
            return icon;
        }

        public static Icon ForExe(string exeName)
        {
            string path;
            return PathOfExe.TryGetValue(exeName, out path) ? Get(path) : null;
        }
    }
}
