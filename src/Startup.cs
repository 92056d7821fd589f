using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PvBorderless
{
    // Launch at logon is off until the user makes a choice; StartupOff records that choice under HKCU.
    // Once it exists, the Run entry is kept in line with it on every start.
    static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "PV Borderless";
        const string OffKey = @"Software\PV Borderless";

        public static bool FirstRun;

        static bool IsOff()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(OffKey))
                    return k != null && Convert.ToInt32(k.GetValue("StartupOff", 0)) == 1;
            }
            catch { return false; }
        }

        public static bool Init()
        {
            // A missing key or value means no choice yet; a read error is treated as a choice
            // already made.
            try { using (var k = Registry.CurrentUser.OpenSubKey(OffKey)) FirstRun = k == null || k.GetValue("StartupOff") == null; }
            catch { FirstRun = false; }
            // On first run the Run entry is left untouched and the option reports off.
            if (FirstRun) return false;                 // box shows off until the user turns it on
            bool on = !IsOff();                         // default = on
            // Rewriting the Run entry each start keeps it pointing at this exe after the folder
            // moves.
            Set(on);                                    // rewrites the Run entry so it points at this exe
            return on;
        }

        public static void Set(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so spaces in it survive, and --tray is passed as the
                    // launch argument.
                    if (on) k.SetValue(Name, "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue(Name, false);
                }
                using (var k = Registry.CurrentUser.CreateSubKey(OffKey))
                    k.SetValue("StartupOff", on ? 0 : 1, RegistryValueKind.DWord);   // explicit 0 so Init() sees that a choice was made
            }
            catch { }
        }
    }
}
