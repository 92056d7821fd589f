using System.Collections.Generic;
using System.Globalization;

namespace PvBorderless
{
    // The settings of one registered game, stored as one line of profiles.txt: tab-separated
    // Name=Value fields. Values are percent-escaped only where the line format needs it ('%', tab,
    // CR, LF), so paths and Japanese names stay readable in the file.
    public class Profile
    {
        /// <summary>The key: a full exe path, or a bare exe name.</summary>
        public string Exe = "";
        /// <summary>A monitor device name; "" is the window's own monitor, "*" spans the row.</summary>
        public string Monitor = "";
        public int SizeMode, W = 1280, H = 720, X, Y;
        public bool BlackBars, Topmost, LockMouse, MuteInBackground, DisableWinKey, HideCursor, Borderless = true, RememberPos, DelayApply;
        // 枠を外さない登録で覚えた窓の位置と大きさ
        public int PosX, PosY, PosW, PosH;
        public float Gamma = 1f;

        /// <summary>
        /// One line holding every field, plus the last known exe path when actualPath is not null.
        /// </summary>
        public string Serialize(string actualPath)
        {
            var f = new List<string>
            {
                "Exe=" + Escape(Exe), "Monitor=" + Escape(Monitor),
                "SizeMode=" + Num(SizeMode), "W=" + Num(W), "H=" + Num(H), "X=" + Num(X), "Y=" + Num(Y),
                "BlackBars=" + Flag(BlackBars), "Topmost=" + Flag(Topmost), "LockMouse=" + Flag(LockMouse),
                "MuteInBackground=" + Flag(MuteInBackground), "DisableWinKey=" + Flag(DisableWinKey),
                "HideCursor=" + Flag(HideCursor), "Borderless=" + Flag(Borderless),
                "RememberPos=" + Flag(RememberPos), "DelayApply=" + Flag(DelayApply),
                "PosX=" + Num(PosX), "PosY=" + Num(PosY), "PosW=" + Num(PosW), "PosH=" + Num(PosH),
                "Gamma=" + Gamma.ToString("R", CultureInfo.InvariantCulture)
            };
            if (actualPath != null) f.Add("Path=" + Escape(actualPath));
            return string.Join("\t", f);
        }

        /// <summary>
        /// Reads a line written by Serialize. Unknown names are ignored and a missing or unreadable
        /// value keeps its default, so a blank line gives Exe "".
        /// </summary>
        public static Profile Parse(string line, out string actualPath)
        {
            var p = new Profile();
            actualPath = null;
            foreach (string field in (line ?? "").Split('\t'))
            {
                int i = field.IndexOf('=');
                if (i <= 0) continue;
                string v = Unescape(field.Substring(i + 1));
                switch (field.Substring(0, i))
                {
                    case "Exe": p.Exe = v; break;
                    case "Monitor": p.Monitor = v; break;
                    case "Path": actualPath = v; break;
                    case "SizeMode": p.SizeMode = Num(v, p.SizeMode); break;
                    case "W": p.W = Num(v, p.W); break;
                    case "H": p.H = Num(v, p.H); break;
                    case "X": p.X = Num(v, p.X); break;
                    case "Y": p.Y = Num(v, p.Y); break;
                    case "BlackBars": p.BlackBars = Flag(v, p.BlackBars); break;
                    case "Topmost": p.Topmost = Flag(v, p.Topmost); break;
                    case "LockMouse": p.LockMouse = Flag(v, p.LockMouse); break;
                    case "MuteInBackground": p.MuteInBackground = Flag(v, p.MuteInBackground); break;
                    case "DisableWinKey": p.DisableWinKey = Flag(v, p.DisableWinKey); break;
                    case "HideCursor": p.HideCursor = Flag(v, p.HideCursor); break;
                    case "Borderless": p.Borderless = Flag(v, p.Borderless); break;
                    case "RememberPos": p.RememberPos = Flag(v, p.RememberPos); break;
                    case "DelayApply": p.DelayApply = Flag(v, p.DelayApply); break;
                    case "PosX": p.PosX = Num(v, p.PosX); break;
                    case "PosY": p.PosY = Num(v, p.PosY); break;
                    case "PosW": p.PosW = Num(v, p.PosW); break;
                    case "PosH": p.PosH = Num(v, p.PosH); break;
                    case "Gamma":
                        // Only the range that AdjustGamma keeps to is taken, so a hand-edited 0 or
                        // NaN cannot black out the monitor.
                        float g;
                        if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out g) && g >= 0.5f && g <= 2.5f) p.Gamma = g;
                        break;
                }
            }
            return p;
        }

        // '%' goes first so the escapes added after it are not escaped again
        static string Escape(string s) { return s.Replace("%", "%25").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A"); }

        // %25 goes last so a saved "%09" text (written "%2509") is not read as a tab
        static string Unescape(string s) { return s.Replace("%09", "\t").Replace("%0D", "\r").Replace("%0A", "\n").Replace("%25", "%"); }

        static string Num(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        static int Num(string s, int def) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }

        static string Flag(bool b) { return b ? "1" : "0"; }

        static bool Flag(string s, bool def) { return s == "1" || (s != "0" && def); }
    }
}
