using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PvBorderless
{
    // Hides the OS cursor while a borderless window is focused. Uses the system cursor set rather than
    // ShowCursor, which only affects our own thread. The user's cursor theme is never touched: we replace
    // each shape with a blank cursor via CreateCursor/SetSystemCursor and put the real ones back by
    // telling Windows to reload them.
    public static class CursorHider
    {
        /// <summary>
        /// Each system cursor id replaced while hidden; any id missing here keeps its normal shape
        /// while others are blank.
        /// </summary>
        private static readonly uint[] Ids = { 32512, 32513, 32514, 32515, 32516, 32642, 32643,  // arrow, ibeam, wait, cross, uparrow, size nwse/nesw
                                               32644, 32645, 32646, 32648, 32649, 32650, 32651,  // size we/ns/all, no, hand, appstarting, help
                                               32671, 32672 };                                    // pin, person
        private static bool hidden;

        [DllImport("user32.dll")] private static extern IntPtr CreateCursor(IntPtr inst, int x, int y, int w, int h, byte[] and, byte[] xor);
        [DllImport("user32.dll")] private static extern bool SetSystemCursor(IntPtr cur, uint id);
        [DllImport("user32.dll")] private static extern bool DestroyCursor(IntPtr cur);
        [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint p, IntPtr pv, uint f);

        // Called at startup: if PvBorderless was killed while the cursor was hidden (task manager,
        // update, crash), the system cursors are still blank — put the user's theme back. Runs before
        // any hiding can happen, so it never undoes a live session.
        public static void ResetAtStartup() { SystemParametersInfo(87, 0, IntPtr.Zero, 0); }  // SPI_SETCURSORS

        public static void Hide()
        {
            if (hidden) return;
            // With the AND mask all ones and the XOR mask all zeros, every pixel leaves the screen
            // unchanged, giving an invisible 32x32 cursor of 128 bytes per mask.
            var and = new byte[128]; for (int i = 0; i < and.Length; i++) and[i] = 0xFF;   // 32x32, 1bpp: all transparent
            var xor = new byte[128];
            foreach (uint id in Ids)
            {
                var c = CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, xor);
                // A cursor rejected by SetSystemCursor is destroyed here, since nothing else would
                // release it.
                if (c != IntPtr.Zero && !SetSystemCursor(c, id)) DestroyCursor(c);  // on success Windows owns it now
            }
            // Set even if some shapes failed, so Show always runs the full reload afterwards.
            hidden = true;
        }

        public static void Show()
        {
            if (!hidden) return;
            // Reloading the whole scheme also discards the blank cursors installed by Hide.
            SystemParametersInfo(87, 0, IntPtr.Zero, 0);                                    // SPI_SETCURSORS: reload the user's theme
            hidden = false;
        }
    }
}
