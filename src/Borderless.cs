using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PvBorderless
{
    public class Saved
    {
        public uint Style, ExStyle;
        public Native.RECT Rect;
        public IntPtr Menu;
        public bool HasLayered;
        public uint LKey, LFlags;
        public byte LAlpha;
        public bool Region;
    }

    public class WinItem
    {
        public IntPtr Handle;
        public string Title, Exe, Path;
        public override string ToString() => Title + "  [" + Exe + "]";
    }

    public static class Borderless
    {
        /// <summary>
        /// These bits describe the window's live show state; Restore keeps the current ones rather
        /// than the saved ones.
        /// </summary>
        const uint LiveBits = 0x31000000;   // WS_MINIMIZE | WS_VISIBLE | WS_MAXIMIZE

        public static readonly Dictionary<IntPtr, Saved> SavedStates = new Dictionary<IntPtr, Saved>();
        /// <summary>
        /// Windows that refuse style changes are recorded so callers can avoid retrying them.
        /// </summary>
        public static readonly HashSet<IntPtr> Denied = new HashSet<IntPtr>();   // refused SetWindowLong (elevated/protected)
        public static readonly int SelfPid = Process.GetCurrentProcess().Id;
        static readonly Dictionary<IntPtr, Tuple<int, string, string>> infoCache
            = new Dictionary<IntPtr, Tuple<int, string, string>>();  // hwnd → pid, path, exe (recheck each refresh)

        public static bool IsApplied(IntPtr h) => SavedStates.ContainsKey(h);

        // A window counts as responsive if it exists, isn't flagged hung, and answers WM_NULL within 100 ms.
        public static bool Responsive(IntPtr h)
        {
            if (!Native.IsWindow(h)) return false;
            if (Native.IsHungAppWindow(h)) return false;
            // SMTO_ABORTIFHUNG returns at once for a hung window, and the 100 ms limit bounds the
            // wait for a slow one.
            var r = Native.SendMessageTimeout(h, Native.WM_NULL, IntPtr.Zero, IntPtr.Zero,
                                              0x22u /* SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT */, 100, out _);
            return r != IntPtr.Zero;   // delivered = a message loop is running
        }

        // QUNS 3 = RUNNING_D3D_FULL_SCREEN — the one state where a topmost popup can drop the game.
        public static bool ExclusiveFullscreen() => Native.SHQueryUserNotificationState(out int s) == 0 && s == 3;

        public static bool HasFrame(IntPtr h)
        {
            uint s = Native.GetWindowLong(h, Native.GWL_STYLE);
            return (s & (Native.WS_CAPTION | Native.WS_THICKFRAME)) != 0;
        }

        // target: monitor the window should fill; default = wherever it currently sits
        public static bool Apply(IntPtr h, Rectangle? target = null, bool topmost = false)
        {
            if (!Responsive(h)) return false;   // re-check at the last moment — a hung HWND blocks the send
            // State is captured only on the first Apply; repeated calls re-fit the window without
            // overwriting the true original.
            bool first = !SavedStates.ContainsKey(h);
            if (first)
            {
                // A minimized window is restored first so the saved rect is its real one.
                if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
                var s = new Saved();
                s.Style = Native.GetWindowLong(h, Native.GWL_STYLE);
                s.ExStyle = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
                Native.GetWindowRect(h, out s.Rect);
                s.Menu = Native.GetMenu(h);
                if ((s.ExStyle & Native.WS_EX_LAYERED) != 0)
                    s.HasLayered = Native.GetLayeredWindowAttributes(h, out s.LKey, out s.LAlpha, out s.LFlags);
                SavedStates[h] = s;
            }

            // The menu is removed every time, since a window can reattach its menu on its own.
            if (Native.GetMenu(h) != IntPtr.Zero) Native.SetMenu(h, IntPtr.Zero);

            uint style = Native.GetWindowLong(h, Native.GWL_STYLE);
            style &= ~(Native.WS_CAPTION | Native.WS_THICKFRAME | Native.WS_BORDER | Native.WS_DLGFRAME |
                       Native.WS_MAXIMIZEBOX);
            // SetWindowLong returning 0 can also mean the previous style was 0, so only access
            // denied counts as refusal.
            if (Native.SetWindowLong(h, Native.GWL_STYLE, style) == 0 &&
                Marshal.GetLastWin32Error() == Native.ERROR_ACCESS_DENIED)
            {
                // A state captured in this same call is discarded, so a denied window is never
                // treated as applied.
                if (first) SavedStates.Remove(h);
                Denied.Add(h);
                return false;
            }

            // Drop the extended edge styles and WS_EX_LAYERED / WS_EX_COMPOSITED along with the frame.
            uint ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
            // 0x020A0301 combines DLGMODALFRAME (0x1), WINDOWEDGE (0x100), CLIENTEDGE (0x200),
            // STATICEDGE (0x20000), LAYERED (0x80000) and COMPOSITED (0x2000000).
            ex &= ~0x020A0301u;   // DLGMODALFRAME, WINDOWEDGE, CLIENTEDGE, STATICEDGE, LAYERED, COMPOSITED
            Native.SetWindowLong(h, Native.GWL_EXSTYLE, ex);

            Rectangle mon = target ?? MonitorOf(h);
            // Topmost only when asked; otherwise drop to non-topmost, unless the window was topmost
            // already, in which case its z-order is left alone.
            bool wasTopMost = (SavedStates[h].ExStyle & Native.WS_EX_TOPMOST) != 0;
            // Zero together with SWP_NOZORDER leaves the z-order as it is.
            var after = topmost ? new IntPtr(Native.HWND_TOPMOST) : (wasTopMost ? IntPtr.Zero : new IntPtr(Native.HWND_NOTOPMOST));
            // SWP_FRAMECHANGED makes the window recompute its non-client area with the new styles.
            uint swFlags = Native.SWP_NOSENDCHANGING | Native.SWP_FRAMECHANGED | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER;
            if (after == IntPtr.Zero) swFlags |= Native.SWP_NOZORDER;
            Native.SetWindowPos(h, after, mon.X, mon.Y, mon.Width, mon.Height, swFlags);
            return true;
        }

        public static Rectangle MonitorOf(IntPtr h)
        {
            var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO)) };
            Native.GetMonitorInfo(Native.MonitorFromWindow(h, Native.MONITOR_DEFAULTTONEAREST), ref mi);
            var rc = mi.rcMonitor;
            return Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
        }

        public static bool Restore(IntPtr h)
        {
            if (!SavedStates.TryGetValue(h, out var s)) return true;
            // A gone window has nothing to restore, so it is dropped; a live window that is hung
            // is kept for a later retry.
            if (Native.IsWindow(h) && !Responsive(h)) return false;   // keep SavedStates so the next pass retries
            SavedStates.Remove(h);
            if (!Native.IsWindow(h)) return true;
            // The clip region is removed before the styles and rect come back so the restored
            // frame is not cut off.
            if (s.Region) Native.SetWindowRgn(h, IntPtr.Zero, true);
            uint liveFlags = Native.GetWindowLong(h, Native.GWL_STYLE) & LiveBits;
            Native.SetWindowLong(h, Native.GWL_STYLE, (s.Style & ~LiveBits) | liveFlags);
            Native.SetWindowLong(h, Native.GWL_EXSTYLE, s.ExStyle);
            if (s.Menu != IntPtr.Zero) Native.SetMenu(h, s.Menu);
            if (s.HasLayered) Native.SetLayeredWindowAttributes(h, s.LKey, s.LAlpha, s.LFlags);
            var r = s.Rect;
            if (Native.IsIconic(h))
            {
                // A minimized window keeps being minimized; its placement is edited directly so that it
                // comes back at the saved rect once the user restores it.
                if ((s.ExStyle & Native.WS_EX_TOPMOST) == 0)
                    Native.SetWindowPos(h, new IntPtr(Native.HWND_NOTOPMOST), 0, 0, 0, 0,
                                        Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                var wp = new Native.WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(Native.WINDOWPLACEMENT)) };
                if (Native.GetWindowPlacement(h, ref wp))
                {
                    // placement rects are in work-area coordinates
                    var mon = new Native.MONITORINFO { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO)) };
                    Native.GetMonitorInfo(Native.MonitorFromRect(ref r, Native.MONITOR_DEFAULTTONEAREST), ref mon);
                    // rcNormal is in work-area coordinates; with a taskbar 40 px tall on top, a
                    // saved top of 100 is stored as 60.
                    int dx = mon.rcWork.Left - mon.rcMonitor.Left, dy = mon.rcWork.Top - mon.rcMonitor.Top;
                    wp.rcNormal = new Native.RECT { Left = r.Left - dx, Top = r.Top - dy,
                                                     Right = r.Right - dx, Bottom = r.Bottom - dy };
                    // 7 keeps it minimized without activating it while the new normal rect is
                    // applied.
                    wp.showCmd = 7;   // SW_SHOWMINNOACTIVE
                    Native.SetWindowPlacement(h, ref wp);
                }
                return true;
            }
            bool wasTopMost = (s.ExStyle & Native.WS_EX_TOPMOST) != 0;
            Native.SetWindowPos(h, new IntPtr(wasTopMost ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST),
                                r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                                Native.SWP_FRAMECHANGED | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            return true;
        }

        // the monitor nearest to a rectangle in virtual-screen coordinates
        public static Rectangle MonitorOfRect(Rectangle rc)
        {
            var r = new Native.RECT { Left = rc.Left, Top = rc.Top, Right = rc.Right, Bottom = rc.Bottom };
            var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO)) };
            Native.GetMonitorInfo(Native.MonitorFromRect(ref r, Native.MONITOR_DEFAULTTONEAREST), ref mi);
            return Rectangle.FromLTRB(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right, mi.rcMonitor.Bottom);
        }

        // Clip an applied window to part of the screen (screen coordinates, converted to window
        // coordinates for the region); null removes the clip.
        public static void SetVisibleArea(IntPtr h, Rectangle? visible)
        {
            if (!SavedStates.TryGetValue(h, out var s)) return;
            if (visible.HasValue && Native.IsIconic(h)) return;   // a minimized window has no usable rect
            Native.RECT wr;
            if (visible == null || !Native.GetWindowRect(h, out wr))
            {
                if (s.Region) { Native.SetWindowRgn(h, IntPtr.Zero, true); s.Region = false; }
                return;
            }
            var v = visible.Value;
            // The region is relative to the window's top-left, so the screen rectangle is shifted
            // by the window's position.
            IntPtr rgn = Native.CreateRectRgn(v.Left - wr.Left, v.Top - wr.Top, v.Right - wr.Left, v.Bottom - wr.Top);
            // When SetWindowRgn succeeds the system owns the region, so it is deleted only on
            // failure.
            if (Native.SetWindowRgn(h, rgn, true) == 0) { Native.DeleteObject(rgn); return; }   // failed: the region is still ours
            s.Region = true;
        }

        // Client area in screen coordinates — what the window actually renders into once the menu and
        // borders are gone, and therefore the correct clip rectangle
        public static Rectangle ClientOnScreen(IntPtr h)
        {
            if (!Native.GetClientRect(h, out var rc)) return Rectangle.Empty;
            var tl = new Native.POINT { X = 0, Y = 0 };
            var br = new Native.POINT { X = rc.Right, Y = rc.Bottom };
            Native.ClientToScreen(h, ref tl);
            Native.ClientToScreen(h, ref br);
            return Rectangle.FromLTRB(tl.X, tl.Y, br.X, br.Y);
        }

        public static void Toggle(IntPtr h)
        {
            if (IsApplied(h)) Restore(h); else Apply(h);
        }

        public static void Clip(IntPtr h, Rectangle? within = null)
        {
            // Clipping is released for no window or a minimized one, so the cursor is never
            // trapped on an empty area.
            if (h == IntPtr.Zero || Native.IsIconic(h)) { Native.ClipCursor(IntPtr.Zero); return; }
            var rc = ClientOnScreen(h);
            // a window parked on an adjacent monitor (off-by-a-pixel centering) would otherwise pin the cursor there
            rc.Intersect(within ?? MonitorOf(h));
            // An empty intersection frees the cursor instead of confining it to a zero-size rect.
            if (rc.Width <= 0 || rc.Height <= 0) { Native.ClipCursor(IntPtr.Zero); return; }
            var r = new Native.RECT { Left = rc.Left, Top = rc.Top, Right = rc.Right, Bottom = rc.Bottom };
            Native.ClipCursor(ref r);
        }

        public static int ProcessId(IntPtr h) { Native.GetWindowThreadProcessId(h, out uint pid); return (int)pid; }

        public static string ClassName(IntPtr h)
        {
            var sb = new StringBuilder(256);
            Native.GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ExeName(IntPtr h)
        {
            string p = ExePath(h);
            if (p != null) return Path.GetFileName(p);
            Native.GetWindowThreadProcessId(h, out uint pid);
            try { using (var proc = Process.GetProcessById((int)pid)) return proc.ProcessName + ".exe"; }
            catch { return "?"; }
        }

        public static string ExePath(IntPtr h)
        {
            Native.GetWindowThreadProcessId(h, out uint pid);
            IntPtr hp = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hp == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return Native.QueryFullProcessImageName(hp, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { Native.CloseHandle(hp); }
        }

        // Is this window a normal candidate (visible, top-level, application window, has a title)?
        public static bool IsCandidate(IntPtr h)
        {
            if (!Native.IsWindowVisible(h)) return false;
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
                return false;                                   // other virtual desktop / UWP-suspended
            if (Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero) return false;
            uint ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
            if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return false;
            return Title(h).Length > 0;
        }

        public static string Title(IntPtr h)
        {
            var sb = new StringBuilder(512);
            Native.InternalGetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        // The pid's largest candidate window — usually the one it actually renders into. First-match
        // enumeration would pick whichever window was created first instead.
        public static IntPtr BiggestWindowOf(int pid)
        {
            IntPtr best = IntPtr.Zero; long bestArea = -1;
            Native.EnumWindows((h, l) =>
            {
                if (ProcessId(h) != pid || !IsCandidate(h)) return true;
                if (!Native.GetWindowRect(h, out var rc)) return true;
                // The area uses long so very large windows cannot overflow int.
                long a = (long)(rc.Right - rc.Left) * (rc.Bottom - rc.Top);
                // On a tie the window found first is kept.
                if (a > bestArea) { bestArea = a; best = h; }
                return true;
            }, IntPtr.Zero);
            return best;
        }

        public static string ExePathOfPid(int pid)
        {
            IntPtr hp = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
            if (hp == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024); int size = sb.Capacity;
                return Native.QueryFullProcessImageName(hp, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { Native.CloseHandle(hp); }
        }

        public static List<WinItem> ListWindows()
        {
            var list = new List<WinItem>();
            var seen = new HashSet<IntPtr>();             // prune the cache to windows still alive
            Native.EnumWindows((h, l) =>
            {
                if (!IsCandidate(h)) return true;
                Native.GetWindowThreadProcessId(h, out uint pid);
                if (pid == SelfPid) return true;          // don't list our own window
                string title = Title(h);                  // read the title fresh — it can change at any time

                string path, exe;
                // A cached entry is reused only while the window still belongs to the same pid.
                if (infoCache.TryGetValue(h, out var c) && c.Item1 == (int)pid) { path = c.Item2; exe = c.Item3; }
                else                                                               // new window, or the pid was re-used
                {
                    path = ExePath(h);                                             // the slow part — once per window, not per refresh
                    // When the full path cannot be read, ExeName falls back to the process name,
                    // or "?".
                    exe = path != null ? Path.GetFileName(path) : ExeName(h);
                    infoCache[h] = Tuple.Create((int)pid, path, exe);
                }
                seen.Add(h);
                // The desktop's "window" is the Progman class, titled "Program Manager" — never offered.
                if (exe == "explorer.exe" && title == "Program Manager") return true;
                list.Add(new WinItem { Handle = h, Title = title, Exe = exe, Path = path });
                return true;
            }, IntPtr.Zero);
            // Cache entries for windows not seen in this pass are removed, so closed handles do
            // not build up.
            foreach (var h in infoCache.Keys.ToList()) if (!seen.Contains(h)) infoCache.Remove(h);
            return list;
        }
    }
}
