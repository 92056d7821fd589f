/*
 * Tests the profile text format, auto-apply timing, profile re-keying, skipped windows, hotkeys,
 * background muting, brightness limits and resume handling. Each test lays out windows and
 * settings with Desk.Write and Desk.Set, drives an App or Borderless call, then reads the
 * resulting records back through Desk. A window record keeps its style at index 6, its extended
 * style and rectangle in the next two fields, and its state flags at index 9. Desk.Edit rewrites
 * one of those fields to act out what a game or the shell would do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PvBorderless.Tests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Framed is the style, extended style and rectangle of an untouched window, and Full is
        /// the same window made borderless over the whole 1920x1080 monitor.
        /// </summary>
        const string Framed = "0x14CF0000 0x00000100 320,180,1600,900", Full = "0x140A0000 0x00000000 0,0,1920,1080";

        /// <summary>
        /// Takes fields 6 to 8 of the window record, so one comparison checks the style, extended
        /// style and rectangle together.
        /// </summary>
        static string Frame(IntPtr h) => string.Join(" ", Desk.Win(h).Skip(6).Take(3));

        [Fact]
        public void ProfileLine_KeepsAnyText_AndABadLineKeepsTheDefaults()
        {
            // Every field is set away from its default, and the exe holds a tab, '=', '|', a
            // percent sequence and a line break, so the round trip proves that any text survives
            // on one line.
            var p = new Profile
            {
                Exe = "C:\\ゲーム\\a\tb=c|%09\r\n.exe", Monitor = "\\\\.\\DISPLAY2", SizeMode = 8, W = 640, H = 480, X = -20, Y = 7,
                BlackBars = true, Topmost = true, LockMouse = true, MuteInBackground = true, DisableWinKey = true, HideCursor = true,
                Borderless = false, RememberPos = true, DelayApply = true, PosX = -5, PosY = 6, PosW = 700, PosH = 800, Gamma = 1.7f
            };
            var culture = CultureInfo.CurrentCulture;
            // Gamma is written under a culture that uses a decimal comma and read back under the
            // original one, so the values only match if the number format ignores the current
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // a decimal comma
            string line;
            try { line = p.Serialize("D:\\x=y.exe"); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.DoesNotContain("\n", line);
            var q = Profile.Parse(line, out string path);
            // Compares every public field by reflection, so a field added to Profile later is
            // covered without changing the test.
            foreach (var f in typeof(Profile).GetFields()) Assert.Equal(f.GetValue(p), f.GetValue(q));
            Assert.Equal("D:\\x=y.exe", path);

            // A W that is not a number keeps 1280, an empty Gamma keeps 1, and "junk" without '='
            // is skipped without stopping H=600 from being read. With no path key, path stays null
            // and Monitor stays "".
            var d = Profile.Parse("Exe=a.exe\tW=abc\tGamma=\tBorderless=0\tjunk\tH=600", out path);
            Assert.Equal(("a.exe", 1280, 600, 1f, false, "", (string)null), (d.Exe, d.W, d.H, d.Gamma, d.Borderless, d.Monitor, path));
            Assert.Equal("", Profile.Parse("", out path).Exe);
        }

        [Fact]
        public void AutoApply_WaitsForSlowEngines_SkipsFullscreenAndDialogs_AndGivesUpAfterThreeReapplies()
        {
            IntPtr h = Desk.Hwnd(), dialog = Desk.Hwnd();
            string exe = Desk.Exe("Engine");
            Desk.Write(Desk.Window(h, Desk.Pid(), exe, "Engine", cls: "UnrealWindow"),
                       Desk.Window(dialog, Desk.Pid(), exe, "Error", "800,400,1120,640", cls: "#32770"));
            using (var app = new App(false, new Profile { Exe = exe }))
            {
                // The window was seen only just now, so it stays framed while the app waits on a
                // slow engine.
                app.Auto();
                Assert.Equal(Framed, Frame(h));                          // 5 s for a slow engine
                // Backdates the first sighting by 6 s, so the wait is over without the test
                // sleeping.
                app.Get<Dictionary<IntPtr, DateTime>>("firstSeen")[h] = DateTime.Now.AddSeconds(-6);
                Desk.Set("notification", "3");
                app.Auto();
                Assert.Equal(Framed, Frame(h));                          // exclusive fullscreen
                // With the notification value 3 the window is still skipped, and with 5 it is
                // applied.
                Desk.Set("notification", "5");
                app.Auto();
                Assert.Equal(Full, Frame(h));
                // The game restores its frame four times: the first three are undone and the
                // fourth stays, so the app stops after three reapplies.
                for (int i = 0; i < 4; i++)
                {
                    Desk.Edit(h, 6, "0x14CF0000");                       // the game puts its frame back
                    app.Auto();
                    Assert.Equal(i < 3 ? "0x140A0000" : "0x14CF0000", Desk.Win(h)[6]);
                }
                // The #32770 dialog from the same exe keeps its frame throughout.
                Assert.Equal("0x14CF0000", Desk.Win(dialog)[6]);
            }
        }

        [Fact]
        public void AGameWhoseExeMoved_IsReKeyedToItsNewFolder()
        {
            string moved = Desk.Exe("Moved"), old = Path.Combine(Desk.Dir, "old", "Moved", "Moved.exe").Replace('/', '\\');
            IntPtr h = Desk.Hwnd();
            Desk.Write(Desk.Window(h, Desk.Pid(), moved, "Moved"));
            // The saved profile names a path that no longer matches the running window's exe, yet
            // its settings must carry over to the new path.
            using (var app = new App(false, new Profile { Exe = old, Topmost = true }))
            {
                app.Auto();
                Assert.True(app.Profile(moved).Topmost);
                // The profiles file is rewritten with the new path first, and a leading byte order
                // mark is trimmed before the check.
                Assert.StartsWith("Exe=" + moved + "\t", File.ReadAllText(Paths.Of("profiles.txt")).TrimStart('\uFEFF'));
                Assert.Equal("0x140A0000", Desk.Win(h)[6]);
            }
        }

        [Fact]
        public void RefusedAndHungWindows_AreLeftAlone_AndAMinimizedOneComesBackAtItsPlace()
        {
            IntPtr denied = Desk.Hwnd(), hung = Desk.Hwnd(), h = Desk.Hwnd();
            Desk.Write(Desk.Window(denied, Desk.Pid(), "-", "Admin", flags: "visible,denied"), Desk.Window(hung, Desk.Pid(), "-", "Hung", flags: "visible,hung"),
                       Desk.Window(h, Desk.Pid(), "-", "Min"));
            // Name, monitor bounds, then the work area, which starts 40 px down.
            Desk.Set("monitor", "Display 0\t0,0,1920,1080\t0,40,1920,1080");   // a taskbar at the top
            Assert.False(Borderless.Apply(denied));
            Assert.False(Borderless.Apply(hung));
            // Only the refused window goes into Denied, and neither window counts as applied.
            Assert.True(Borderless.Denied.Contains(denied) && !Borderless.IsApplied(denied) && !Borderless.IsApplied(hung));
            Assert.Equal((Framed, Framed), (Frame(denied), Frame(hung)));

            Assert.True(Borderless.Apply(h));
            Desk.Edit(h, 9, "visible,iconic");
            Assert.True(Borderless.Restore(h));
            // Restoring a minimized window stores the saved rectangle as its normal placement and
            // leaves it iconic, so the restore on the next line brings it back at
            // 320,180,1600,900.
            Assert.Equal("visible,normal=320,180,1600,900,iconic", Desk.Win(h)[9]);
            Native.ShowWindow(h, Native.SW_RESTORE);
            Assert.Equal(Framed, Frame(h));
        }

        [Fact]
        public void HotKeysTakenByAnotherProgram_AreToldWhenShown_AndHotKeysSkipTheShell()
        {
            IntPtr tray = Desk.Hwnd();
            // Another program already holds modifiers 0x0003 with key 0x4C, so that binding cannot
            // be registered.
            Desk.Write(Desk.Window(tray, Desk.Pid(), "-", "Taskbar", "0,1040,1920,1080", cls: "Shell_TrayWnd"), "foreground\t" + Desk.Hex(tray),
                       "hotkey\t99\t0x0003\t0x4C\tother");
            using (var app = new App(tray: true))
            {
                Assert.Equal("Ctrl+Alt+L", app.Get<string>("failedHotkeys"));
                Assert.Null(Desk.Get("hotkey", "2"));
                // The taskbar is in front, so hotkey 1 leaves its frame as it was.
                app.Key(1);
                Assert.Equal("0x14CF0000 0x00000100 0,1040,1920,1080", Frame(tray));
            }
        }

        [Fact]
        public void Mute_SparesTheSameExeInFront_AMiniWindow_AndAProcessThatWentAway()
        {
            string exe = Desk.Exe("Pair");
            IntPtr launcher = Desk.Hwnd(), game = Desk.Hwnd(), other = Desk.Hwnd();
            int pid = Desk.Pid();
            Desk.Write(Desk.Window(launcher, Desk.Pid(), exe, "Launcher", "600,300,1000,600"), Desk.Window(game, pid, exe, "Pair"),
                       Desk.Window(Desk.Hwnd(), pid, exe, "Tool", flags: "visible,owned"),   // keeps the process (and its audio) alive
                       Desk.Window(other, Desk.Pid(), "-", "Other"), "foreground\t" + Desk.Hex(launcher));
            // Reads the mute state kept for the game's process id.
            string muted() => Desk.Get("mute", pid.ToString());
            using (var app = new App(false, new Profile { Exe = exe, MuteInBackground = true }))
            {
                app.Auto();
                app.Tick();
                // The mute change does not show up at once, so the test waits before checking that
                // nothing was muted.
                Thread.Sleep(300);
                Assert.Equal("0", muted());                               // its launcher is in front
                Desk.Remove(launcher);
                app.Auto();
                Desk.Set("foreground", Desk.Hex(game));
                // Hotkey 3 puts the game in a mini window, and while it is one the game is not
                // muted even with another window in front. Pressing 3 again ends it.
                app.Key(3);                                               // a mini window
                Desk.Set("foreground", Desk.Hex(other));
                app.Tick();
                Thread.Sleep(300);
                Assert.Equal("0", muted());
                app.Key(3);
                app.Tick();
                // Polls for up to 2 s (100 x 20 ms) until the mute appears.
                for (int i = 0; i < 100 && muted() != "1"; i++) Thread.Sleep(20);
                Assert.Equal("1", muted());
                // The owned Tool window keeps the process running, but with its game window gone
                // the mute is lifted.
                Desk.Remove(game);
                app.Auto();                                               // its game window is gone
                app.Tick();
                for (int i = 0; i < 100 && muted() != "0"; i++) Thread.Sleep(20);
                Assert.Equal("0", muted());
            }
        }

        [Fact]
        public void Brightness_StaysBetweenHalfAndTwoAndAHalf_AndACrashedRunsRampsComeBack()
        {
            IntPtr h = Desk.Hwnd();
            Desk.Write(Desk.Window(h, Desk.Pid(), "-", "Dim"), "foreground\t" + Desk.Hex(h));
            using (var app = new App())
            {
                // Twenty presses up stop at 2.5, and twenty-five presses down stop at 0.5.
                for (int i = 0; i < 20; i++) app.Key(4);
                Assert.Equal(2.5f, app.Get<Dictionary<IntPtr, float>>("sessionGamma")[h]);
                for (int i = 0; i < 25; i++) app.Key(5);
                Assert.Equal(0.5f, app.Get<Dictionary<IntPtr, float>>("sessionGamma")[h]);
                Assert.NotEqual("0,16448,32896,49344,65535", Desk.Get("gamma", "Display 0"));
                // Puts back the saved ramp and removes gamma-restore.txt.
                Gamma.RecoverAtStartup();                                 // as the next start after a crash does
                Assert.Equal("0,16448,32896,49344,65535", Desk.Get("gamma", "Display 0"));
                Assert.False(File.Exists(Paths.Of("gamma-restore.txt")));
            }
        }

        [Fact]
        public void Resume_ReappliesAWindowOnceItIsNoLongerMinimized()
        {
            IntPtr h = Desk.Hwnd();
            Desk.Write(Desk.Window(h, Desk.Pid(), "-", "Sleepy"), "foreground\t" + Desk.Hex(h));
            using (var app = new App())
            {
                app.Key(1);
                Desk.Edit(h, 6, "0x14CF0000");
                Desk.Edit(h, 9, "visible,iconic");
                // Invokes the app's power handler directly with a Resume event, then pumps
                // messages so the queued work runs.
                app.Call("OnPowerModeChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
                App.Pump(50);
                // The window is still minimized, so the resume does not reapply it.
                Assert.Equal("0x14CF0000", Desk.Win(h)[6]);
                Desk.Edit(h, 9, "visible");
                // Once the window is no longer minimized, the next Auto makes it borderless again.
                app.Auto();
                Assert.Equal("0x140A0000", Desk.Win(h)[6]);
            }
        }
    }
}
