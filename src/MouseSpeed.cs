using System;

namespace PvBorderless
{
    // Slows the system mouse speed while an enlarged game is in front, so the hidden cursor moves
    // over the game as fast as its picture moves on the monitor. The change is not written to the
    // user's profile (no SPIF_UPDATEINIFILE), so a killed process leaves it only until logoff.
    public static class MouseSpeed
    {
        private const uint SPIF_SENDCHANGE = 2;
        private static int original;   // the user's own speed (1 to 20), 0 while nothing is slowed
        private static int current;

        public static void Slow(float scale)
        {
            // The user's speed is read only the first time, before this code has changed it.
            if (original == 0 && !Native.SystemParametersInfo(Native.SPI_GETMOUSESPEED, 0, ref original, 0)) return;
            int speed = Math.Max(1, (int)Math.Round(original / scale));
            // Called every 250 ms: the system is touched only when the speed changes.
            if (speed != current && Native.SystemParametersInfo(Native.SPI_SETMOUSESPEED, 0, (IntPtr)speed, SPIF_SENDCHANGE)) current = speed;
        }

        public static void Restore()
        {
            if (original == 0) return;
            // A failed write keeps the speed, so the next call tries again.
            if (current != 0 && !Native.SystemParametersInfo(Native.SPI_SETMOUSESPEED, 0, (IntPtr)original, SPIF_SENDCHANGE)) return;
            original = current = 0;
        }
    }
}
