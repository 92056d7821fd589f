using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PvBorderless
{
    static class Program
    {
        // Requests that a second start sends to the running one. 0 where registration failed.
        public static readonly int ShowMessage = Native.RegisterWindowMessage("PvBorderless.Show");
        public static readonly int ExitMessage = Native.RegisterWindowMessage("PvBorderless.Exit");

        // Set by MainForm: puts windows, audio and gamma back when the process dies of an exception.
        public static Action EmergencyCleanup;

        [STAThread]
        static void Main(string[] args)
        {
            bool inTray = args.Contains("--tray"), exit = args.Contains("--exit");

            // One instance: a second start hands its request to the first and ends.
            IntPtr mutex = Native.CreateMutex(IntPtr.Zero, true, "PvBorderless.SingleInstance");
            if (mutex != IntPtr.Zero && Marshal.GetLastWin32Error() == Native.ERROR_ALREADY_EXISTS)
            {
                Native.PostMessage((IntPtr)Native.HWND_BROADCAST, exit ? ExitMessage : ShowMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (exit) return;

            // Monitor rectangles are taken in real pixels, and Theme.S comes from the real DPI.
            Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);

            CursorHider.ResetAtStartup();
            Gamma.RecoverAtStartup();
            // The loop runs with no main form and ends when the form closes: a tray start never
            // shows the form, and Mono's Windows Forms fires no timer of a main form that has not
            // loaded. SetVisibleCore keeps a tray start hidden.
            var form = new MainForm(inTray);
            form.FormClosed += (s, e) => Application.ExitThread();
            form.Visible = true;
            Application.Run();
            GC.KeepAlive(mutex);
        }

        static void Crash(Exception ex)
        {
            try { EmergencyCleanup?.Invoke(); } catch { }
            Console.Error.WriteLine(ex);
            Environment.Exit(1);
        }
    }
}
