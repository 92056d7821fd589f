using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PvBorderless.Tests
{
    // The made-up desktop of the Windows stand-in (stubs/win32) that the tests write and read.
    static class Desk
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pvb-tests-" + Environment.UserName);
        public static readonly string FileName = Path.Combine(Dir, "desktop.txt");
        static int next = 0x00030000, pid = 60000;

        static Desk()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("PVB_DESKTOP", FileName);
        }

        // Handles and pids never used before in this run, so no state of an earlier test applies.
        public static IntPtr Hwnd() => (IntPtr)(next += 0x10);
        public static int Pid() => ++pid;
        public static string Hex(IntPtr h) => "0x" + h.ToInt64().ToString("X8");

        // An exe under the test folder, named the Windows way (MONO_IOMAP maps the backslashes).
        public static string Exe(string name, string script = "")
        {
            string p = Path.Combine(Dir, name, name + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, script);
            return p.Replace('/', '\\');
        }

        public static string Window(IntPtr h, int pid, string exe, string title = "Game", string rect = "320,180,1600,900",
                                    string flags = "visible", string style = "0x14CF0000", string cls = "GameWnd")
            => string.Join("\t", "window", Hex(h), pid, exe, cls, title, style, "0x00000100", rect, flags);

        public static void Write(params string[] lines)
        {
            Save(new[] { "monitor\tDisplay 0\t0,0,1920,1080\t0,0,1920,1040", "notification\t5", "button\tup" }.Concat(lines));
        }

        // Replaced whole, as the stand-in does, so it never reads half a file.
        static void Save(IEnumerable<string> lines)
        {
            string tmp = FileName + ".new";
            File.WriteAllLines(tmp, lines);
            if (File.Exists(FileName)) File.Replace(tmp, FileName, null); else File.Move(tmp, FileName);
        }

        public static string[] Lines() => File.ReadAllLines(FileName);

        // The fields of a window record: 6 STYLE, 7 EXSTYLE, 8 rect, 9 FLAGS.
        public static string[] Win(IntPtr h) => Lines().Select(l => l.Split('\t')).First(f => f[0] == "window" && f[1] == Hex(h));

        // What follows the kind (and the key) in the first such record, or null.
        public static string Get(string kind, string key = null)
        {
            string head = kind + "\t" + (key != null ? key + "\t" : "");
            string line = Lines().FirstOrDefault(l => l.StartsWith(head));
            return line?.Substring(head.Length);
        }

        // Sets a record the way a user would cause it: the foreground window, a button, a key.
        public static void Set(string kind, string value)
        {
            var lines = Lines().ToList();
            int i = lines.FindIndex(l => l.StartsWith(kind + "\t"));
            if (i >= 0) lines[i] = kind + "\t" + value; else lines.Add(kind + "\t" + value);
            Save(lines);
        }

        public static void Add(string line) => Save(Lines().Concat(new[] { line }));

        public static void Edit(IntPtr h, int field, string value)
        {
            Save(Lines().Select(l =>
            {
                var f = l.Split('\t');
                if (f[0] != "window" || f[1] != Hex(h)) return l;
                f[field] = value;
                return string.Join("\t", f);
            }).ToList());
        }

        public static void Remove(IntPtr h) => Save(Lines().Where(l => !l.StartsWith("window\t" + Hex(h))).ToList());
    }

    // MainForm as Program builds it, driven the way its timers, hot keys and controls drive it.
    sealed class App : IDisposable
    {
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        public readonly MainForm Form;

        // The launch-at-logon question has been answered, so no first-run dialog waits on a test.
        static App() { if (Registry.CurrentUser.OpenSubKey(@"Software\PV Borderless")?.GetValue("StartupOff") == null) Startup.Set(false); }

        // Registered games are written to profiles.txt first, as an earlier run leaves them.
        public App(bool tray = false, params Profile[] saved)
        {
            foreach (var f in new[] { "profiles.txt", "settings.txt", "gamma-restore.txt" }) File.Delete(Paths.Of(f));
            if (saved.Length > 0) File.WriteAllLines(Paths.Of("profiles.txt"), saved.Select(p => p.Serialize(null)));
            Form = Reopen(tray);
        }

        App(MainForm form) { Form = form; }

        static MainForm Reopen(bool tray)
        {
            var form = new MainForm(tray);
            form.Show();
            return form;
        }

        // A restart that keeps the files.
        public App Restart() { Dispose(); return new App(Reopen(false)); }

        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Any).GetValue(Form);
        public void Set(string field, object value) => typeof(MainForm).GetField(field, Any).SetValue(Form, value);
        public object Call(string method, params object[] args)
            => typeof(MainForm).GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(Form, args);

        public void Tick() => Call("OnFastTick");
        public void Auto() => Call("AutoApply");
        public void Key(int id) => Send(Native.WM_HOTKEY, id);   // Ctrl+Alt+B 1, L 2, O 3, PgUp 4, PgDn 5, Home 6

        // A message as Windows would deliver it to the window.
        public void Send(int msg, int wParam)
        {
            var args = new object[] { Message.Create(Form.Handle, msg, (IntPtr)wParam, IntPtr.Zero) };
            typeof(MainForm).GetMethod("WndProc", Any).Invoke(Form, args);
        }

        public static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        public FluentList Windows => Get<FluentList>("windows");
        public Profile Profile(string key) => Get<Dictionary<string, Profile>>("autoExes")[key];

        public void Select(IntPtr h)
        {
            Call("RefreshWindows");
            Windows.SelectedItem = Windows.Items.Cast<WinItem>().First(w => w.Handle == h);
        }

        // Turns a switch of the selected registration's panel, as a click does.
        public void Switch(string name, bool on) => Get<ToggleSwitch>(name).Checked = on;

        public void Dispose()
        {
            if (Form.IsDisposed) return;
            Set("exiting", true);
            Form.Close();
            Form.Dispose();
        }
    }
}
