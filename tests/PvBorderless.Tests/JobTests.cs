using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PvBorderless.Tests
{
    // One test a job of ../shared/JOBS.md, run through MainForm the way the program runs it.
    public class JobTests
    {
        // The sample game's window: framed, 1280×720 in the middle; and made borderless on the monitor.
        const string Framed = "0x14CF0000 0x00000100 320,180,1600,900", Full = "0x140A0000 0x00000000 0,0,1920,1080";
        /// <summary>
        /// The identity ramp sampled at indices 0, 64, 128, 192 and 255, each × 257: 64×257 = 16448
        /// and 255×257 = 65535.
        /// </summary>
        const string Identity = "0,16448,32896,49344,65535";

        /// <summary>
        /// Fields 6 to 8 of the window's entry are style, extended style and rectangle, in the same
        /// form as Framed and Full.
        /// </summary>
        static string Frame(IntPtr h) => string.Join(" ", Desk.Win(h).Skip(6).Take(3));

        // Waits for the program's other threads (the audio worker, the hook thread, a started game);
        // pump runs the UI thread's timers and posted calls meanwhile. Not while a scaler shows: under
        // Mono its screen capture takes longer than its 16 ms timer, so the queue never runs empty.
        static void Eventually(Func<bool> done, bool pump = true)
        {
            // At most 300 rounds of 20 ms, about 6 s, before the final check.
            for (int i = 0; i < 300 && !done(); i++) if (pump) App.Pump(20); else Thread.Sleep(20);
            Assert.True(done());
        }

        // A registered game, its window in front, and another program's window behind it.
        static (IntPtr game, IntPtr other, int pid) Game(string name, string rect = "320,180,1600,900")
        {
            IntPtr g = Desk.Hwnd(), o = Desk.Hwnd();
            int pid = Desk.Pid();
            // The desk is written anew, with the game as the foreground window.
            Desk.Write(Desk.Window(g, pid, Desk.Exe(name), name, rect), Desk.Window(o, Desk.Pid(), Desk.Exe("Editor"), "Editor", "0,0,800,600"),
                       "foreground\t" + Desk.Hex(g));
            return (g, o, pid);
        }

        /// <summary>
        /// A profile for the sample exe; set changes its settings before the App reads it.
        /// </summary>
        static Profile Reg(string name, Action<Profile> set = null)
        {
            var p = new Profile { Exe = Desk.Exe(name) };
            set?.Invoke(p);
            return p;
        }

        [Fact]
        public void Start_ListsTheOtherWindows_AndTrayStartShowsOnlyTheIcon()
        {
            var (g, o, _) = Game("Lister");
            using (var app = new App())
            {
                var items = app.Windows.Items.Cast<WinItem>().ToList();
                Assert.Equal(new[] { "Lister  [Lister.exe]", "Editor  [Editor.exe]" }, items.Select(w => w.ToString()));
                Assert.NotNull(app.Windows.IconOf(items[0]));
                Assert.True(app.Form.Visible);
            }
            using (var app = new App(tray: true))
            {
                Assert.False(app.Form.Visible);
                Assert.True(app.Get<NotifyIcon>("tray").Visible);
                // 0x4003 is MOD_NOREPEAT | MOD_CONTROL | MOD_ALT.
                Assert.Equal("0x4003\t0x42", Desk.Get("hotkey", "1"));   // Ctrl+Alt+B
            }
            // Started with --tray as the logon entry does, on its own desktop file, the program runs
            // its timers: the registered game is made borderless, kept awake and its mouse locked.
            File.WriteAllLines(Paths.Of("profiles.txt"), new[] { Reg("Lister", p => p.LockMouse = true).Serialize(null) });
            // The child process writes to its own copy, so this process's desk file stays as it
            // is.
            string desk = Desk.FileName + ".tray";
            File.Copy(Desk.FileName, desk, true);
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --tray") { UseShellExecute = false };
            start.EnvironmentVariables["PVB_DESKTOP"] = desk;
            using (var tray = Process.Start(start))
                try
                {
                    // No App is open in this process by now, so the wait only sleeps. 0x80000003
                    // is the keep-awake state for the game in front.
                    Eventually(() => new[] { Full.Replace(' ', '\t'), "clip\t0,0,1920,1080", "execution\t0x80000003" }
                                     .All(File.ReadAllText(desk).Contains), pump: false);
                }
                finally { tray.Kill(); }
        }

        [Fact]
        public void SecondStart_HandsItsRequestToTheRunningOne()
        {
            Game("Second");
            using (var app = new App(tray: true))
            {
                // This process holds the single-instance mutex, as the running program does.
                Native.CreateMutex(IntPtr.Zero, true, "PvBorderless.SingleInstance");
                // A plain start asks the running one to show itself; --exit asks it to quit, as
                // the broadcast lines show.
                foreach (var args in new[] { "", "--exit" })
                {
                    var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + args) { UseShellExecute = false });
                    Assert.True(p.WaitForExit(30000));
                }
                Assert.Equal(new[] { "broadcast\tPvBorderless.Show", "broadcast\tPvBorderless.Exit" }, Desk.Lines().Where(l => l.StartsWith("broadcast")));
                // This delivers the registered messages the way the broadcasts would reach the
                // running window.
                app.Send(Program.ShowMessage, 0);
                Assert.True(app.Form.Visible);
                app.Send(Program.ExitMessage, 0);
                Assert.True(app.Form.IsDisposed);
            }
        }

        [Fact]
        public void Borderless_AndBack_ByButtonMenuDoubleClickAndHotKey()
        {
            var (g, _, _) = Game("Flip");
            using (var app = new App())
            {
                app.Select(g);
                app.Get<FluentButton>("applyBtn").PerformClick();
                Assert.Equal(Full, Frame(g));
                Assert.Equal("ボーダーレス", app.Windows.Badge(app.Windows.SelectedItem));
                app.Windows.ContextMenuStrip.Items[0].PerformClick();
                Assert.Equal(Framed, Frame(g));
                var r = app.Windows.GetItemRectangle(app.Windows.SelectedIndex);
                // OnMouseDoubleClick is protected, hence reflection; the point is 4 px inside the
                // selected row so it hits that item.
                typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(app.Windows, new object[] { new MouseEventArgs(MouseButtons.Left, 2, r.X + 4, r.Y + 4, 0) });
                Assert.Equal(Full, Frame(g));
                // Hot key 1 is the one registered as Ctrl+Alt+B; each press flips the window in
                // front.
                app.Key(1);
                Assert.Equal(Framed, Frame(g));
                app.Key(1);
                Assert.Equal(Full, Frame(g));
            }
            // Disposing the App puts the game's frame back.
            Assert.Equal(Framed, Frame(g));
        }

        [Fact]
        public void Register_KeepsEverySettingAcrossRestarts_AndRemoveUndoesIt()
        {
            var (g, _, _) = Game("Keep");
            string key = Desk.Exe("Keep");
            var app = new App();
            try
            {
                app.Select(g);
                app.Get<FluentButton>("addBtn").PerformClick();
                Assert.Equal(Full, Frame(g));
                Assert.Equal(key, app.Get<FluentList>("profiles").SelectedItem);
                app.Switch("topSwitch", true);
                app.Switch("cursorSwitch", true);
                app.Get<ComboBox>("sizeBox").SelectedIndex = 1;
                app.Get<NumericUpDown>("wBox").Value = 800;
                // Width 800 centred with the height kept at 720: x = (1920 - 800) / 2 = 560, y =
                // (1080 - 720) / 2 = 180.
                Assert.Equal("0x140A0000 0x00000008 560,180,1360,900", Frame(g));   // topmost: it is in front
                // A start that can't read profiles.txt leaves it as it is.
                using (File.Open(Paths.Of("profiles.txt"), FileMode.Open, FileAccess.Read, FileShare.None)) app = app.Restart();
                app.Set("saveErrorShown", true);                                     // no dialog waits on the test
                app.Select(g);
                // After the failed read this add is not written; the next start still finds the
                // settings saved before the lock.
                app.Get<FluentButton>("addBtn").PerformClick();

                app = app.Restart();
                var p = app.Profile(key);
                Assert.True(p.Topmost && p.HideCursor && p.Borderless);
                // H stays 720 because only the width was set.
                Assert.Equal((1, 800, 720), (p.SizeMode, p.W, p.H));
                app.Auto();
                Assert.Equal("0x140A0000 0x00000008 560,180,1360,900", Frame(g));
                app.Get<FluentButton>("removeBtn").PerformClick();
                Assert.Equal(Framed, Frame(g));
                // Removing the only profile leaves profiles.txt with no lines.
                Assert.Empty(File.ReadAllLines(Paths.Of("profiles.txt")));
            }
            finally { app.Dispose(); }
        }

        [Fact]
        public void AutoApply_MakesTheLargestWindowOfANewGameBorderless()
        {
            Desk.Write();
            var reg = Reg("Auto");
            using (var app = new App(false, reg))
            {
                IntPtr splash = Desk.Hwnd(), main = Desk.Hwnd();
                int pid = Desk.Pid();
                Desk.Add(Desk.Window(splash, pid, reg.Exe, "Splash", "800,400,1120,640"));
                Desk.Add(Desk.Window(main, pid, reg.Exe, "Main"));
                // 2300 ms covers one tick of the 2 s timer with some margin.
                App.Pump(2300);   // the 2 s timer
                Assert.Equal(Full, Frame(main));
                // The smaller window of the same process keeps its frame and place.
                Assert.Equal("0x14CF0000 0x00000100 800,400,1120,640", Frame(splash));
            }
        }

        [Fact]
        public void SizeModes_PlaceTheGameOnItsMonitor()
        {
            // client 800×600: window 816×647 with its frame
            var (g, _, _) = Game("Sizes", "100,100,916,747");
            using (var app = new App(false, Reg("Sizes", p => { p.W = 800; p.H = 600; })))
            {
                app.Auto();
                // Centred: (1920 - 800) / 2 = 560. Fit: 1080 / 600 = 1.8, giving 1440 wide at x =
                // 240. Fill: 1920 / 800 = 2.4, giving 1440 high at y = -180.
                var modes = new Dictionary<int, string>
                {
                    [0] = "0,0,1920,1080\tvisible",
                    [1] = "560,240,1360,840\tvisible",
                    [3] = "240,0,1680,1080\tvisible",                        // fit: ×1.8
                    [4] = "0,-180,1920,1260\tvisible,region=0,180,1920,1260", // fill: ×2.4, cut to the monitor
                    [5] = "560,240,1360,840\tvisible",                        // whole factor: ×1
                    [6] = "240,0,1680,1080\tvisible",                         // automatic: fit, as ×1 is too small
                };
                foreach (var m in modes)
                {
                    app.Get<ComboBox>("sizeBox").SelectedIndex = m.Key;
                    Assert.Equal(m.Value, string.Join("\t", Desk.Win(g).Skip(8)));
                }
                app.Get<ComboBox>("sizeBox").SelectedIndex = 2;
                app.Get<NumericUpDown>("xBox").Value = -100;
                app.Get<NumericUpDown>("yBox").Value = 50;
                // The part left of the monitor (100 px) is cut off, so the region starts at x =
                // 100 in window coordinates.
                Assert.Equal("-100,50,700,650\tvisible,region=100,0,800,600", string.Join("\t", Desk.Win(g).Skip(8)));
            }
        }

        [Fact]
        public void Monitor_TheGamesOwnOrAChosenOne()
        {
            IntPtr h = Desk.Hwnd();
            string exe = Desk.Exe("Second");
            // Display 1 lies to the right of Display 0, and the window sits on it.
            Desk.Write(Desk.Window(h, Desk.Pid(), exe, "Second", "2200,100,3000,700"), "monitor\tDisplay 1\t1920,0,3840,1080\t1920,0,3840,1040");
            using (var app = new App(false, new Profile { Exe = exe }))
            {
                app.Auto();
                Assert.Equal("1920,0,3840,1080", Desk.Win(h)[8]);   // the monitor it is on
                app.Get<ComboBox>("monitorBox").SelectedIndex = 1;  // Display 0
                Assert.Equal("0,0,1920,1080", Desk.Win(h)[8]);
                Assert.Contains("Monitor=Display 0", File.ReadAllText(Paths.Of("profiles.txt")));
            }
        }

        [Fact]
        public void Topmost_OnlyWhileInFront_AndAFramedGameKeepsItsPlace()
        {
            var (g, o, _) = Game("Top");
            IntPtr f = Desk.Hwnd();
            string framedExe = Desk.Exe("Framed");
            Desk.Add(Desk.Window(f, Desk.Pid(), framedExe, "Framed", "320,180,1600,900"));
            // The saved place is 100, 50, 800 × 600, so the expected rectangle is 100,50,900,650.
            var stay = new Profile { Exe = framedExe, Borderless = false, RememberPos = true, PosX = 100, PosY = 50, PosW = 800, PosH = 600 };
            using (var app = new App(false, Reg("Top", p => p.Topmost = true), stay))
            {
                app.Auto();
                app.Tick();
                Assert.Equal("0x00000008", Desk.Win(g)[7]);
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Assert.Equal("0x00000000", Desk.Win(g)[7]);

                Assert.Equal("100,50,900,650", Desk.Win(f)[8]);   // put back where it was
                app.Auto();
                app.Auto();
                Desk.Edit(f, 8, "40,30,1040,730");                 // the user moves it
                app.Auto();
                // 1040 - 40 = 1000 and 730 - 30 = 700: the moved place is saved with its size.
                Assert.Contains("PosX=40\tPosY=30\tPosW=1000\tPosH=700", File.ReadAllText(Paths.Of("profiles.txt")));
                Assert.Equal("0x14CF0000", Desk.Win(f)[6]);
            }
        }

        [Fact]
        public void BlackBars_FollowTheGame()
        {
            var (g, _, _) = Game("Bars");
            using (var app = new App(false, Reg("Bars", p => { p.SizeMode = 1; p.W = 800; p.H = 600; p.BlackBars = true; })))
            {
                app.Auto();
                var bd = app.Get<Dictionary<IntPtr, Backdrop>>("backdrops")[g];
                Assert.Equal((new Rectangle(0, 0, 1920, 1080), true), (bd.Bounds, bd.Visible));
                // Field 9 holds the window's states; a minimised game hides its backdrop.
                Desk.Edit(g, 9, "visible,iconic");
                app.Tick();
                Assert.False(bd.Visible);
                Desk.Edit(g, 9, "visible");
                app.Tick();
                Assert.True(bd.Visible);
                app.Switch("barsSwitch", false);
                Assert.True(bd.IsDisposed);
                app.Switch("barsSwitch", true);
                // Turning the switch back on makes a new backdrop, so it is fetched again.
                bd = app.Get<Dictionary<IntPtr, Backdrop>>("backdrops")[g];
                Desk.Remove(g);                               // the game closes
                app.Tick();
                Assert.True(bd.IsDisposed);
            }
        }

        [Fact]
        public void PixelSharpMode_EnlargesTheGameWhileInFront()
        {
            // client 640×360 with its frame
            var (g, o, _) = Game("Pixel", "100,100,756,507");
            using (var app = new App(false, Reg("Pixel", p => p.SizeMode = 7)))
            {
                app.Auto();
                // Native size centred at (1920 - 640) / 2 = 640, (1080 - 360) / 2 = 360; the
                // scaler's ×3 gives 640×3 = 1920 and 360×3 = 1080.
                Assert.Equal("0x140A0000 0x00000000 640,360,1280,720", Frame(g));
                var sc = app.Get<Dictionary<IntPtr, Scaler>>("scalers")[g];
                Assert.Equal(new Rectangle(0, 0, 1920, 1080), sc.Bounds);
                app.Tick();
                Assert.Equal((true, 3f), (sc.Showing, sc.CurrentScale));
                Assert.Equal(("640,360,1280,720", "hidden", "3"), (Desk.Get("clip"), Desk.Get("cursors"), Desk.Get("mousespeed")));
                Assert.Equal("拡大中", app.Windows.Badge(app.Windows.Items.Cast<WinItem>().First(w => w.Handle == g)));
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Assert.Equal((false, "none", "shown", "10"), (sc.Showing, Desk.Get("clip"), Desk.Get("cursors"), Desk.Get("mousespeed")));
                Desk.Set("foreground", Desk.Hex(g));
                // With the game back in front, hot key 1 ends the mode: the scaler goes and the
                // original frame and place come back.
                app.Key(1);
                Assert.True(sc.IsDisposed);
                Assert.Equal("0x14CF0000 0x00000100 100,100,756,507", Frame(g));
            }
        }

        [Fact]
        public void MouseLock_HotKeyFlipsIt_EscHeldReleases_AClickLocksAgain()
        {
            var (g, o, _) = Game("Lock");
            using (var app = new App(false, Reg("Lock", p => { p.LockMouse = true; p.SizeMode = 1; p.W = 800; p.H = 600; })))
            {
                app.Tick();
                // The clip is the 800 × 600 window centred at 560, 240.
                Assert.Equal("560,240,1360,840", Desk.Get("clip"));
                app.Key(2);
                Assert.Equal("none", Desk.Get("clip"));
                app.Key(2);
                Assert.Equal("560,240,1360,840", Desk.Get("clip"));

                // The hook has to be in place before the key lines are fed.
                App.Pump(100);   // the hook thread sets its hook
                Desk.Add("key\t1B\tdown");
                // Two downs just over a second apart count as Esc held, which frees the mouse.
                Thread.Sleep(1100);
                Desk.Add("key\t1B\tdown");                 // still held a second later (auto-repeat)
                Eventually(() => Desk.Get("clip") == "none");
                // Moving the mouse alone does not lock it again; only the button press below does.
                Cursor.Position = new Point(900, 500);
                App.Pump(100);
                Assert.Equal("none", Desk.Get("clip"));
                Desk.Set("button", "down");
                Eventually(() => Desk.Get("clip") == "560,240,1360,840");

                // Released by hand; bringing the game forward again locks the mouse anew.
                app.Call("ReleaseMouse");                     // released, then another window comes forward
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Desk.Set("foreground", Desk.Hex(g));
                app.Tick();
                Assert.Equal("560,240,1360,840", Desk.Get("clip"));
            }
        }

        [Fact]
        public void Mute_WhileAnotherWindowIsInFront()
        {
            var (g, o, pid) = Game("Loud");
            using (var app = new App(false, Reg("Loud", p => p.MuteInBackground = true)))
            {
                app.Tick();
                // The mute state is kept per process id, with "0" meaning not muted.
                Eventually(() => Desk.Get("mute", pid.ToString()) == "0");
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Eventually(() => Desk.Get("mute", pid.ToString()) == "1");
                Desk.Set("foreground", Desk.Hex(g));
                app.Tick();
                Eventually(() => Desk.Get("mute", pid.ToString()) == "0");
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Eventually(() => Desk.Get("mute", pid.ToString()) == "1");
                app.Get<FluentButton>("removeBtn").PerformClick();
                app.Tick();
                // Removing the profile unmutes the game even though it is still behind.
                Eventually(() => Desk.Get("mute", pid.ToString()) == "0");
            }
        }

        [Fact]
        public void WinKey_IsBlockedOnlyWhileTheGameIsInFront()
        {
            var (g, o, _) = Game("NoWin");
            IntPtr other = Desk.Hwnd();
            Desk.Add(Desk.Window(other, Desk.Pid(), Desk.Exe("WithWin"), "WithWin"));
            using (var app = new App(false, Reg("NoWin", p => p.DisableWinKey = true), Reg("WithWin")))
            {
                app.Auto();
                app.Tick();
                App.Pump(100);
                Desk.Add("key\t5B\tdown");
                Desk.Add("key\t5B\tup");
                // Each key the hook sees adds one "keyed" line; here both the down and the up are
                // blocked.
                Eventually(() => Desk.Lines().Count(l => l.StartsWith("keyed")) == 2);
                Desk.Set("foreground", Desk.Hex(other));   // another registered game, without the setting
                app.Tick();
                Desk.Add("key\t5B\tdown");
                Eventually(() => Desk.Lines().Count(l => l.StartsWith("keyed")) == 3);
                Assert.Equal(new[] { "5B\tdown\tblocked", "5B\tup\tblocked", "5B\tdown\tpassed" },
                             Desk.Lines().Where(l => l.StartsWith("keyed")).Select(l => l.Substring(6)));
            }
        }

        [Fact]
        public void Cursor_HidesAfterThreeIdleSeconds()
        {
            Game("Idle");
            using (var app = new App(false, Reg("Idle", p => p.HideCursor = true)))
            {
                app.Tick();
                Assert.NotEqual("hidden", Desk.Get("cursors"));
                // Set just past the 3 s idle limit.
                app.Set("lastMove", DateTime.Now.AddSeconds(-3.5));
                app.Tick();
                Assert.Equal("hidden", Desk.Get("cursors"));
                // A 7 px move counts as activity and brings the cursors back.
                Cursor.Position = new Point(Cursor.Position.X + 7, 300);
                app.Tick();
                Assert.Equal("shown", Desk.Get("cursors"));
            }
        }

        [Fact]
        public void MiniWindow_FromTheHotKey_WithItsSettingsKept()
        {
            // client 1280×720: a 16:9 mini window
            var (g, _, _) = Game("Mini", "300,150,1596,917");
            var app = new App();
            try
            {
                app.Key(3);
                // 1904 - 1328 = 576 and 1064 - 740 = 324, a 16:9 window kept 16 px from the right
                // and bottom edges.
                Assert.Equal("0x140A0000 0x00000008 1328,740,1904,1064", Frame(g));   // ふつう, 右下, topmost
                app.Get<ComboBox>("miniSizeBox").SelectedIndex = 0;
                app.Get<ComboBox>("miniCornerBox").SelectedIndex = 3;
                app.Get<NumericUpDown>("miniOpacityBox").Value = 50;
                app.Switch("miniClickSwitch", true);
                // 384 × 216 at 16 px from the top left; 0x00080028 = layered | click-through |
                // topmost.
                Assert.Equal("0x140A0000 0x00080028 16,16,400,232", Frame(g));        // 小さめ, 左上, layered, click-through
                // Opacity 50 gives alpha 255 × 50 / 100 = 127, rounded down.
                Assert.Equal("visible,alpha=127", Desk.Win(g)[9]);
                Assert.Equal("小窓", app.Windows.Badge(app.Windows.Items.Cast<WinItem>().First(w => w.Handle == g)));
                app.Key(3);
                Assert.Equal("0x14CF0000 0x00000100 300,150,1596,917", Frame(g));
                // A start that can't read settings.txt leaves it as it is.
                using (File.Open(Paths.Of("settings.txt"), FileMode.Open, FileAccess.Read, FileShare.None)) app = app.Restart();
                // After a start that could not read settings.txt, this change is not written: the
                // next start still shows index 0.
                app.Get<ComboBox>("miniSizeBox").SelectedIndex = 2;
                app = app.Restart();
                Assert.Equal((0, 3, 50m, true), (app.Get<ComboBox>("miniSizeBox").SelectedIndex, app.Get<ComboBox>("miniCornerBox").SelectedIndex,
                                                 app.Get<NumericUpDown>("miniOpacityBox").Value, app.Get<ToggleSwitch>("miniClickSwitch").Checked));
            }
            finally { app.Dispose(); }
        }

        [Fact]
        public void Brightness_HotKeysSetTheGamesMonitor_AndKeepItInTheProfile()
        {
            var (g, o, _) = Game("Bright");
            var reg = Reg("Bright");
            using (var app = new App(false, reg))
            {
                app.Auto();
                app.Key(4);
                app.Key(4);
                // Two presses of hot key 4 raise the gamma from 1.0 by 0.1 each.
                Assert.Equal(1.2f, app.Profile(reg.Exe).Gamma);
                Assert.Contains("Gamma=1.2", File.ReadAllText(Paths.Of("profiles.txt")));
                // Each sample is (i / 255)^(1 / 1.2) × 65535; for i = 64 that is about 0.316 ×
                // 65535 ≈ 20709.
                Assert.Equal("0,20709,36900,51733,65535", Desk.Get("gamma", "Display 0"));
                // The file exists only while a non-identity ramp is set by the program.
                Assert.True(File.Exists(Paths.Of("gamma-restore.txt")));
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                Assert.Equal(Identity, Desk.Get("gamma", "Display 0"));
                Desk.Set("foreground", Desk.Hex(g));
                app.Tick();
                app.Key(5);
                app.Key(6);
                Assert.Equal((1f, Identity), (app.Profile(reg.Exe).Gamma, Desk.Get("gamma", "Display 0")));
                Assert.False(File.Exists(Paths.Of("gamma-restore.txt")));

                // After a display change the ramps are not ours: one that another program set stays.
                app.Key(4);
                OtherRamp(200);
                app.Call("OnDisplayChanged", null, EventArgs.Empty);
                App.Pump(50);
                Desk.Set("foreground", Desk.Hex(o));
                app.Tick();
                // The other program's ramp (step 200: 64 × 200 = 12800) stays, even with the game
                // behind.
                Assert.Equal("0,12800,25600,38400,51000", Desk.Get("gamma", "Display 0"));
                // Step 257 gives the identity ramp, so later tests start from it.
                OtherRamp(257);                                           // identity again
            }
        }

        // Another program's ramp on the monitor, through the gdi32 calls that Gamma makes: step × index.
        static void OtherRamp(int step)
        {
            var gdi = typeof(Gamma).GetMethods(BindingFlags.NonPublic | BindingFlags.Static);
            object Call(string name, params object[] args) => gdi.First(m => m.Name == name).Invoke(null, args);
            object dc = Call("CreateDC", null, "Display 0", null, IntPtr.Zero);
            // 768 entries are three channels of 256; i % 256 gives each channel the same curve.
            Call("SetDeviceGammaRamp", dc, Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * step)).ToArray());
            Call("DeleteDC", dc);
        }

        [Fact]
        public void KeepAwake_WhileAGameIsInFront()
        {
            var (g, o, _) = Game("Awake");
            using (var app = new App(false, Reg("Awake")))
            {
                app.Auto();   // the first pass finds the game, the next one sees it in front
                app.Auto();
                Assert.Equal("0x80000003", Desk.Get("execution"));
                Desk.Set("foreground", Desk.Hex(o));
                app.Auto();
                // ES_CONTINUOUS alone clears the keep-awake flags.
                Assert.Equal("0x80000000", Desk.Get("execution"));
            }
        }

        [Fact]
        public void LaunchAtLogon_AsksOnce_ThenKeepsTheRunEntry()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // With both the stored state and the Run value gone, Init sees a first run.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PV Borderless", false);
            Registry.CurrentUser.CreateSubKey(run).DeleteValue("PV Borderless", false);
            Assert.False(Startup.Init());
            Assert.True(Startup.FirstRun);
            Startup.Set(true);                  // the first-run question answered yes
            Assert.True(Startup.Init());
            Assert.False(Startup.FirstRun);
            // The Run value is the quoted executable path with --tray.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", Registry.CurrentUser.OpenSubKey(run).GetValue("PV Borderless"));
            Startup.Set(false);
            Assert.False(Startup.Init());
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("PV Borderless"));
        }

        [Fact]
        public void LaunchARegisteredGame_BringItForward_OrOpenItsFolder()
        {
            IntPtr started = Desk.Hwnd(), other = Desk.Hwnd();
            Desk.Write(Desk.Window(other, Desk.Pid(), Desk.Exe("Other"), "Other"), "foreground\t" + Desk.Hex(other));
            // Backslashes and tabs are escaped so printf in the script writes the line back as it
            // was.
            string line = Desk.Window(started, Desk.Pid(), Desk.Exe("Launch"), "Launched").Replace("\\", "\\\\").Replace("\t", "\\t");
            // Run, the script appends that window line to the desk file, as if the game opened its
            // window.
            string exe = Desk.Exe("Launch", "#!/bin/sh\nprintf '" + line + "\\n' >> \"$PVB_DESKTOP\"\n");
            // Without the execute bit, the script could not be started.
            Process.Start("chmod", "+x " + exe.Replace('\\', '/')).WaitForExit();
            using (var app = new App(false, new Profile { Exe = exe }))
            {
                var menu = app.Get<FluentList>("profiles").ContextMenuStrip;
                menu.Items[0].PerformClick();                                   // 起動する
                Eventually(() => Desk.Lines().Any(l => l.StartsWith("window\t" + Desk.Hex(started))));
                app.Auto();
                Assert.Equal(Full, Frame(started));
                menu.Items[0].PerformClick();                                   // running: brought forward
                Assert.Equal(Desk.Hex(started), Desk.Get("foreground"));
                menu.Items[2].PerformClick();                                   // ファイルの場所を開く
                Eventually(() => Desk.Get("explorer") == "/select," + exe);
            }
        }

        [Fact]
        public void Tray_ClosingHides_TheMenuOpensAndQuits()
        {
            var (g, _, _) = Game("Tray");
            var app = new App();
            app.Key(1);
            // Closing only hides the form; the tray icon stays.
            app.Form.Close();
            Assert.False(app.Form.IsDisposed);
            Assert.Equal((false, true), (app.Form.Visible, app.Get<NotifyIcon>("tray").Visible));
            var menu = app.Get<NotifyIcon>("tray").ContextMenuStrip;
            menu.Items[0].PerformClick();                                       // 開く
            Assert.True(app.Form.Visible);
            menu.Items[1].PerformClick();                                       // 終了
            Assert.True(app.Form.IsDisposed);
            // Quitting puts the game's frame back and unregisters the hot keys.
            Assert.Equal(Framed, Frame(g));
            Assert.Null(Desk.Get("hotkey", "1"));
        }

        [Fact]
        public void Theme_FollowsWindowsSetting()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            Desk.Write();
            using (var app = new App())
            {
                try
                {
                    foreach (int light in new[] { 0, 1 })
                    {
                        Registry.CurrentUser.CreateSubKey(key).SetValue("AppsUseLightTheme", light, RegistryValueKind.DWord);
                        // The handler is called directly, with a General category, as for a
                        // Windows theme change.
                        app.Call("OnSystemThemeChanged", null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General));
                        App.Pump(50);
                        // The theme is dark exactly when AppsUseLightTheme is 0.
                        Assert.Equal((light == 0, light == 0), (Theme.Dark, Theme.Bg.GetBrightness() < 0.5));
                        Assert.Equal((Theme.Bg, Theme.Card), (app.Form.BackColor, app.Windows.BackColor));
                    }
                }
                finally { Registry.CurrentUser.CreateSubKey(key).DeleteValue("AppsUseLightTheme", false); }
            }
        }

        // A scaled game in front (cursor hidden, mouse slowed, gamma 1.3) and a muted one behind it.
        static App Busy(out IntPtr front, out IntPtr behind, out int pid)
        {
            (front, _, _) = Game("Front", "100,100,756,507");
            behind = Desk.Hwnd();
            pid = Desk.Pid();
            Desk.Add(Desk.Window(behind, pid, Desk.Exe("Behind"), "Behind"));
            var app = new App(false, Reg("Front", p => { p.SizeMode = 7; p.Gamma = 1.3f; }), Reg("Behind", p => p.MuteInBackground = true));
            // The first pass finds the game, and the second sees it in front.
            app.Auto();
            app.Auto();
            app.Tick();
            string muted = pid.ToString();
            // A scaler is showing here, so the wait must not pump.
            Eventually(() => Desk.Get("mute", muted) == "1", pump: false);
            Assert.Equal(("hidden", "3", "0x80000003"), (Desk.Get("cursors"), Desk.Get("mousespeed"), Desk.Get("execution")));
            Assert.NotEqual(Identity, Desk.Get("gamma", "Display 0"));
            return app;
        }

        [Fact]
        public void Exit_PutsWindowsAudioGammaCursorsAndMouseSpeedBack()
        {
            // Disposing alone must put every change back.
            Busy(out IntPtr front, out IntPtr behind, out int pid).Dispose();
            Assert.Equal(("0", "shown", "10", "none", Identity, "0x80000000"), (Desk.Get("mute", pid.ToString()), Desk.Get("cursors"),
                         Desk.Get("mousespeed"), Desk.Get("clip"), Desk.Get("gamma", "Display 0"), Desk.Get("execution")));
            Assert.Equal(("0x14CF0000 0x00000100 100,100,756,507", Framed), (Frame(front), Frame(behind)));
        }

        [Fact]
        public void Crash_EndOfSession_AndDisplayChange()
        {
            using (var app = Busy(out IntPtr front, out IntPtr behind, out int pid))
            {
                // This cleanup puts everything back without disposing the App, which stays open.
                Program.EmergencyCleanup();
                Eventually(() => Desk.Get("mute", pid.ToString()) == "0");
                Assert.Equal(("0x14CF0000", "0x14CF0000", "10"), (Desk.Win(front)[6], Desk.Win(behind)[6], Desk.Get("mousespeed")));
                Assert.Equal(("none", "shown", Identity), (Desk.Get("clip"), Desk.Get("cursors"), Desk.Get("gamma", "Display 0")));

                app.Call("ApplyTo", behind, Desk.Exe("Behind"), true);
                // Field 6 is the style; the framed style is written back.
                Desk.Edit(behind, 6, "0x14CF0000");               // a display change put the frame back
                app.Call("OnDisplayChanged", null, EventArgs.Empty);
                App.Pump(50);
                Assert.Equal(Full, Frame(behind));

                // WM_ENDSESSION with wParam 1 means the session is ending; the windows are
                // restored and the hot keys unregistered.
                app.Send(Native.WM_ENDSESSION, 1);
                Assert.Equal(Framed, Frame(behind));
                Assert.Null(Desk.Get("hotkey", "1"));
            }
            // The program itself, crashing on a profile its list can't draw, ends by itself with exit code 1.
            File.WriteAllLines(Paths.Of("profiles.txt"), new[] { "Exe=C:\\Old\\Ol\0d.exe" });
            string desk = Desk.FileName + ".crash";
            File.Copy(Desk.FileName, desk, true);
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["PVB_DESKTOP"] = desk;
            using (var crashed = Process.Start(start))
                try { Assert.True(crashed.WaitForExit(20000)); Assert.Equal(1, crashed.ExitCode); }
                finally { if (!crashed.HasExited) crashed.Kill(); }
        }
    }
}
