using System;
using System.IO;

namespace PvBorderless
{
    // Everything PvBorderless writes (settings, profiles, …) lives next to the exe when the folder
    // is writable. If it isn't — Program Files, or a read-only share — the app instead keeps its files under
    // %AppData%\PV Borderless. An existing portable install adopts its settings rather than forgetting them.
    public static class Paths
    {
        static string Pick()
        {
            string beside = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // A real write and delete tests access, which flags alone would not reveal on
                // shares or protected folders.
                string probe = Path.Combine(beside, ".write-test");
                File.WriteAllText(probe, ""); File.Delete(probe);
                return beside;
            }
            catch
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PV Borderless");
                try
                {
                    Directory.CreateDirectory(dir);
                    foreach (string f in new[] { "profiles.txt", "settings.txt" })
                    {
                        string src = Path.Combine(beside, f), dst = Path.Combine(dir, f);
                        // Existing files under AppData are never overwritten; the portable copy is
                        // only used once, when nothing is there yet.
                        if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
                    }
                }
                catch { }
                // The AppData folder is returned even if creating or copying failed; later writes
                // then fail on their own.
                return dir;
            }
        }
        /// <summary>
        /// Picked once when the class is first used, so every file path stays in one folder for the
        /// life of the process.
        /// </summary>
        public static readonly string Dir = Pick();
        public static string Of(string name) => Path.Combine(Dir, name);
    }
}
