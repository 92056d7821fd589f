/*
 * Runs the main window of a tray tool that strips the frame from game windows, keeps per-game
 * profiles and switches game-time helpers (mouse lock, gamma, cursor hiding, topmost, background
 * mute, Windows-key blocking, keep-awake) as focus moves. The constructor builds the two-column
 * UI, loads profiles and app settings, subscribes to display, power and theme events and starts
 * two timers. Every 250 ms OnFastTick follows the foreground window; every 2 s AutoApply prunes
 * closed handles, retries deferred work and applies registered profiles to matching windows.
 * Per-window state sits in dictionaries keyed by window handle, and exeOfWindow links a handle to
 * its profile key in autoExes. ApplyTo and RestoreWindow change a window and its overlays, and
 * Cleanup, reached on close or session end, stops timers and hooks and undoes every change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PvBorderless
{
    class MainForm : Form
    {
        /// <summary>
        /// Ids passed to RegisterHotKey and compared with the WM_HOTKEY wParam in WndProc. Cleanup
        /// unregisters every id from HOTKEY_BORDERLESS through HOTKEY_GAMMA_RESET in a loop, so a
        /// new hotkey must take an id inside that contiguous range or that loop must be widened.
        /// </summary>
        private const int HOTKEY_BORDERLESS = 1;
        private const int HOTKEY_LOCK = 2;
        private const int HOTKEY_MINI = 3;
        private const int HOTKEY_BRIGHT = 4;
        private const int HOTKEY_DARK = 5;
        private const int HOTKEY_GAMMA_RESET = 6;

        /// <summary>
        /// The windows list holds WinItem objects from Borderless.ListWindows; the profiles list
        /// holds plain strings, each a key of autoExes (an exe name or a full path), and its
        /// Primary, Secondary and IconOf delegates cast items accordingly.
        /// </summary>
        private readonly FluentList windows = new FluentList();
        private readonly FluentList profiles = new FluentList();
        private readonly Label profilesEmpty = new Label();
        /// <summary>
        /// removeBtn is assigned after the window list's event handlers are wired, and
        /// UpdateButtons treats a null removeBtn as the UI still being built and returns early.
        /// </summary>
        private readonly FluentButton applyBtn, restoreBtn, addBtn, refreshBtn, removeBtn;
        private readonly ToggleSwitch startup = new ToggleSwitch("Windows の起動時に起動する");
        private readonly List<Label> titles = new List<Label>();
        private readonly List<Label> subs = new List<Label>();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Timer timer = new Timer();
        private readonly Timer fastTimer = new Timer();
        private readonly string profilePath = Paths.Of("profiles.txt");
        private readonly string appSettingsPath = Paths.Of("settings.txt");
        /// <summary>
        /// Registered profiles keyed by exe name or full exe path, compared case-insensitively, so
        /// "Game.exe" and "game.exe" find the same profile. The profiles list shows the same keys
        /// and must be kept in step whenever an entry is added, removed or renamed (AddProfile,
        /// RemoveProfile, Rekey).
        /// </summary>
        private readonly Dictionary<string, Profile> autoExes = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        private readonly bool startInTray;
        private readonly Panel settings = new Panel();
        private readonly Label monitorLabel = new Label(), sizeLabel = new Label(), wLabel = new Label(), hLabel = new Label(), xLabel = new Label(), yLabel = new Label();
        private readonly ComboBox monitorBox = new ComboBox(), sizeBox = new ComboBox();
        private readonly NumericUpDown wBox = new NumericUpDown(), hBox = new NumericUpDown(), xBox = new NumericUpDown(), yBox = new NumericUpDown();
        private readonly ToggleSwitch barsSwitch = new ToggleSwitch("周りを黒で埋める");
        private readonly ToggleSwitch topSwitch = new ToggleSwitch("常に最前面（タスクバーを隠す）");
        private readonly ToggleSwitch lockSwitch = new ToggleSwitch("マウスを画面の中に閉じ込める");
        private readonly ToggleSwitch muteSwitch = new ToggleSwitch("他の窓に切り替えたら音を消す");
        private readonly ToggleSwitch winKeySwitch = new ToggleSwitch("ゲーム中は Windows キーを無効にする");
        private readonly ToggleSwitch cursorSwitch = new ToggleSwitch("マウスを動かさないとカーソルを隠す");
        private Point lastCursor;
        private DateTime lastMove = DateTime.Now;
        private readonly ToggleSwitch borderSwitch = new ToggleSwitch("枠を外す（オフにすると他の機能だけ使う）");
        private readonly ToggleSwitch posSwitch = new ToggleSwitch("ウィンドウの位置と大きさを覚える");
        private readonly ToggleSwitch delaySwitch = new ToggleSwitch("起動直後は 5 秒待ってから適用する");
        /// <summary>
        /// firstSeen records when TryAutoApply first met a handle, so the optional 5-second delay
        /// counts from that moment; reapplyCount counts re-applications after the game brought its
        /// frame back and stops them at 3.
        /// </summary>
        private readonly Dictionary<IntPtr, DateTime> firstSeen = new Dictionary<IntPtr, DateTime>();
        private readonly Dictionary<IntPtr, int> reapplyCount = new Dictionary<IntPtr, int>();

        private readonly ToggleSwitch sleepSwitch = new ToggleSwitch("ゲーム中はスリープしない");
        /// <summary>
        /// seenTicks counts how many times TrackPosition has placed a new window at its remembered
        /// spot (it stops at 2); sessionGamma holds gamma for unregistered windows only until they
        /// close.
        /// </summary>
        private readonly Dictionary<IntPtr, int> seenTicks = new Dictionary<IntPtr, int>();
        private readonly Dictionary<IntPtr, float> sessionGamma = new Dictionary<IntPtr, float>();
        /// <summary>
        /// Mirrors the last request passed to SetThreadExecutionState so KeepAwake only calls the
        /// API when the wanted state changes.
        /// </summary>
        private bool keepingAwake;
        private readonly ComboBox miniSizeBox = new ComboBox(), miniCornerBox = new ComboBox();
        private readonly NumericUpDown miniOpacityBox = new NumericUpDown();
        private readonly ToggleSwitch miniClickSwitch = new ToggleSwitch("クリックを後ろに通す");
        private readonly ToggleSwitch escSwitch = new ToggleSwitch("Esc 長押しでマウスを解放");
        /// <summary>
        /// Windows currently shrunk to the corner mini view; mute, clipping, cursor hiding,
        /// Windows-key blocking and auto-apply all skip these handles.
        /// </summary>
        private readonly HashSet<IntPtr> minis = new HashSet<IntPtr>();
        private readonly KeyboardHook winKeyHook = new KeyboardHook();
        /// <summary>
        /// Set while LoadProfileSettings fills the controls, so the change events those assignments
        /// raise do not write back into the profile and save it.
        /// </summary>
        private bool loadingSettings;
        /// <summary>
        /// The central link from a window handle to its profile key. ApplyTo, OnFastTick and
        /// AutoApply add entries; AutoApply removes an entry once its window no longer exists; most
        /// per-tick logic looks up a window's Profile through this map.
        /// </summary>
        private readonly Dictionary<IntPtr, string> exeOfWindow = new Dictionary<IntPtr, string>();
        /// <summary>
        /// Result of the Ctrl+Alt+L hotkey per window; when present it wins over the profile's
        /// LockMouse in WantsClip. RestoreWindow and a profile settings change both drop it.
        /// </summary>
        private readonly Dictionary<IntPtr, bool> lockOverride = new Dictionary<IntPtr, bool>();
        private readonly Dictionary<IntPtr, Backdrop> backdrops = new Dictionary<IntPtr, Backdrop>();
        private readonly Dictionary<IntPtr, Scaler> scalers = new Dictionary<IntPtr, Scaler>();
        /// <summary>
        /// Process id to whether this form has muted it; a false entry means the process is known
        /// and left audible, so the unmute is not posted again every tick.
        /// </summary>
        private readonly Dictionary<int, bool> mutedPids = new Dictionary<int, bool>();
        /// <summary>
        /// Windows the user put back by hand; TryAutoApply leaves them alone and IsManuallyWindowed
        /// turns off game features for them, until ApplyTo is called on them again.
        /// </summary>
        private readonly HashSet<IntPtr> manualRestored = new HashSet<IntPtr>();
        private bool scalerUnsupportedShown;
        private bool saveErrorShown;
        private bool profilesUnread, appSettingsUnread;   // read failed at start: the file is not overwritten
        private bool cleanedUp;
        private bool exiting;
        private bool trayTipShown;
        private bool deniedShown;
        private bool dpiTipShown;
        /// <summary>
        /// The in-game state last passed to winKeyHook.Refresh, compared each fast tick so Refresh
        /// runs only on a change.
        /// </summary>
        private bool hookOn = false;
        private bool syncing;
        /// <summary>
        /// Last foreground window examined by the quick registration check in OnFastTick, so each
        /// newly focused window is looked up once instead of every 250 ms.
        /// </summary>
        private IntPtr lastCheckedFg = IntPtr.Zero;
        private IntPtr lastFgForHook = IntPtr.Zero;
        /// <summary>
        /// Cache of process id to exe path filled in OnFastTick; an entry is dropped when its
        /// process leaves mutedPids, so a reused pid does not keep a stale path.
        /// </summary>
        Dictionary<int, string> pidPath = new Dictionary<int, string>();
        /// <summary>
        /// Hotkey names that failed to register while starting hidden in the tray; ShowFromTray
        /// reports them once and clears this.
        /// </summary>
        private string failedHotkeys;
        /// <summary>
        /// Windows already offered to Rekey, so each unregistered window triggers the disk checks
        /// at most once.
        /// </summary>
        private readonly HashSet<IntPtr> rekeyChecked = new HashSet<IntPtr>();
        /// <summary>
        /// Environment.TickCount value before which OnFastTick will not retry a topmost change on a
        /// window that was not responding.
        /// </summary>
        private readonly Dictionary<IntPtr, int> topRetryAt = new Dictionary<IntPtr, int>();

        // 最小化中・非表示の窓は、戻ってから当て直す
        private readonly HashSet<IntPtr> pendingReapply = new HashSet<IntPtr>();
        /// <summary>
        /// Counts AutoApply runs; every fifth run re-posts the mutes.
        /// </summary>
        private int autoTicks;
        // 最前面の切り替えは、前面かどうかが変わったときだけ行う
        private readonly Dictionary<IntPtr, bool> topState = new Dictionary<IntPtr, bool>();
        /// <summary>
        /// True while this form has set a cursor clip, so the clip is released only when it was set
        /// here and not on every tick.
        /// </summary>
        private bool clipping;
        private bool loadingApp = false;
        /// <summary>
        /// The window whose mouse lock was lifted by holding Esc, or zero. While set, that window
        /// is not clipped, its cursor is not hidden, its scaler is hidden and mouse speed is
        /// restored; EndRelease clears it.
        /// </summary>
        private IntPtr escReleased = IntPtr.Zero;
        private readonly Timer clickTimer = new Timer { Interval = 30 };
        /// <summary>
        /// Whether the left button has been seen up since the Esc release; the re-lock click must
        /// be a fresh press, so a button already held when Esc fired does not count.
        /// </summary>
        private bool buttonWasUp = false;
        /// <summary>
        /// Controls and menus recoloured by ApplyTheme when the system theme changes.
        /// </summary>
        private readonly List<Control> themed = new List<Control>();
        private readonly List<ContextMenuStrip> menus = new List<ContextMenuStrip>();

        /// <summary>
        /// Client size a window had before it was first made borderless. GameArea uses it for the
        /// aspect-keeping and integer modes, and the scaler path uses it as the size to draw at; it
        /// is removed when the window is restored or closes.
        /// </summary>
        private readonly Dictionary<IntPtr, Size> originalClient = new Dictionary<IntPtr, Size>();

        /// <summary>
        /// Set when a remembered window position or a learned exe path changed; AutoApply and
        /// Cleanup save profiles and clear it, so frequent position changes are written at most
        /// once per tick.
        /// </summary>
        bool posDirty;
        /// <summary>
        /// Reads only the cache; returns null when the pid was never looked up, and does not query
        /// the process.
        /// </summary>
        string PathOfPid(int pid)
        {
            string p;
            return pidPath.TryGetValue(pid, out p) ? p : null;
        }
        /// <summary>
        /// The constructor's order matters: the scale factor and theme are loaded before any
        /// Theme.Px call, the UI is built, profiles are loaded before the first window refresh and
        /// profile selection, and the timers start last so no tick runs against a half-built form.
        /// </summary>
        public MainForm(bool inTray)
        {
            startInTray = inTray;

            // Stores the screen DPI divided by 96, read once here, so later Theme.Px sizes are
            // computed from it.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { Theme.S = g.DpiX / 96f; }
            Theme.Load();
            Scaler.Init();

            Text = "PV Borderless";
            Font = new Font("Yu Gothic UI", 9.5f);
            // Automatic scaling is off because every size and position below is already passed
            // through Theme.Px.
            AutoScaleMode = AutoScaleMode.None;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The size is capped at the working area under the cursor minus a margin (40 wide, 60
            // tall), so on a small screen the window still fits.
            ClientSize = new Size(Math.Min(Theme.Px(860), wa.Width - 40), Math.Min(Theme.Px(680), wa.Height - 60));
            MinimumSize = new Size(Math.Min(Theme.Px(720), wa.Width - 40), Math.Min(Theme.Px(520), wa.Height - 40));
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Padding = new Padding(Theme.Px(24), Theme.Px(16), Theme.Px(24), Theme.Px(24));

            // — ヘッダー
            var header = new Panel { Dock = DockStyle.Top, Height = Theme.Px(64) };
            var title = new Label { Text = "PV Borderless", AutoSize = true, Font = new Font("Yu Gothic UI Semibold", 18f), Location = new Point(0, 0) };
            var sub = new Label { Text = "ウィンドウモードのゲームを、枠のない全画面にします", AutoSize = true, Location = new Point(Theme.Px(2), Theme.Px(38)) };
            titles.Add(title); subs.Add(sub);
            header.Controls.Add(title);
            header.Controls.Add(sub);

            applyBtn = new FluentButton("ボーダーレスにする", true);
            restoreBtn = new FluentButton("元に戻す", false);
            addBtn = new FluentButton("登録する", false);
            refreshBtn = new FluentButton("更新", false) { Margin = new Padding(0) };
            // Buttons act on the selected row; KeyOf decides whether the profile key is the exe
            // path or name, and UpdateButtons refreshes the enabled states and badges afterwards.
            applyBtn.Click += (s, e) => { var w = SelectedWindow(); if (w != null) ApplyTo(w.Handle, KeyOf(w)); UpdateButtons(); };
            restoreBtn.Click += (s, e) => { var w = SelectedWindow(); if (w != null) ManualRestore(w.Handle); UpdateButtons(); };
            addBtn.Click += (s, e) => AddProfile();
            refreshBtn.Click += (s, e) => RefreshWindows();

            // — 左の一覧
            windows.Dock = DockStyle.Fill;
            windows.Primary = o => ((WinItem)o).Title;
            windows.Secondary = o => ((WinItem)o).Exe;
            windows.IconOf = o => IconCache.Get(((WinItem)o).Path);
            // Badge priority: a mini window shows the mini label even if it is also borderless, a
            // scaled window shows the scaling label, otherwise the borderless label or none.
            windows.Badge = o =>
                {
                    IntPtr wh = ((WinItem)o).Handle;
                    if (minis.Contains(wh)) return "小窓";
                    if (scalers.ContainsKey(wh)) return "拡大中";
                    return Borderless.IsApplied(wh) ? "ボーダーレス" : null;
                };
            // UpdateButtons runs even while syncing; the profile sync that follows is skipped
            // during RefreshWindows so rebuilding the list does not move the profile selection.
            // Selecting a registered window selects its profile entry unless it is already
            // selected.
            windows.SelectedIndexChanged += (s, e) =>
                {
                    UpdateButtons();
                    var wnd = SelectedWindow();
                    if (syncing) return;
                    string key = wnd != null ? KeyOf(wnd) : null;
                    if (key != null && autoExes.ContainsKey(key)
                        && !string.Equals(profiles.SelectedItem as string, key, StringComparison.OrdinalIgnoreCase))
                        foreach (object o in profiles.Items)
                            if (string.Equals((string)o, key, StringComparison.OrdinalIgnoreCase)) { profiles.SelectedItem = o; break; }
                };
            windows.MouseDoubleClick += (s, e) =>
                {
                    // Only acts when the double-clicked row is the selected one, so
                    // double-clicking blank space below the rows does nothing.
                    if (windows.IndexFromPoint(e.Location) != windows.SelectedIndex) return;
                    var chosen = SelectedWindow();
                    if (chosen == null) return;
                    if (Borderless.IsApplied(chosen.Handle)) ManualRestore(chosen.Handle);
                    else ApplyTo(chosen.Handle, KeyOf(chosen));
                    UpdateButtons();
                };
            ContextMenuStrip cm = new ContextMenuStrip();
            ToolStripItem miToggle = cm.Items.Add("ボーダーレスにする", null, (s, e) =>
                {
                    var w = SelectedWindow();
                    if (w == null) return;
                    if (Borderless.IsApplied(w.Handle)) ManualRestore(w.Handle);
                    else ApplyTo(w.Handle, KeyOf(w));
                    UpdateButtons();
                });
            ToolStripItem miAdd = cm.Items.Add("登録する", null, (s, e) => AddProfile());
            cm.Items.Add(new ToolStripSeparator());
            ToolStripItem miMini = cm.Items.Add("小窓にする", null, (s, e) => { var w = SelectedWindow(); if (w != null) ToggleMini(w.Handle); UpdateButtons(); });
            cm.Items.Add(new ToolStripSeparator());
            ToolStripItem miOpen = cm.Items.Add("ファイルの場所を開く", null, (s, e) =>
                {
                    var w = SelectedWindow();
                    if (w != null) OpenFileLocation(w.Path);
                });
            // The menu is cancelled without a selection. Registering is disabled when the exe name
            // is "?" or the window's key is already registered, the same test UpdateButtons uses
            // for addBtn.
            cm.Opening += (s, e) =>
                {
                    var w = SelectedWindow();
                    if (w == null) { e.Cancel = true; return; }
                    miToggle.Text = Borderless.IsApplied(w.Handle) ? "元に戻す" : "ボーダーレスにする";
                    miAdd.Enabled = w.Exe != "?" && !autoExes.ContainsKey(KeyOf(w));
                    miOpen.Enabled = w.Path != null;
                    miMini.Text = minis.Contains(w.Handle) ? "小窓を戻す" : "小窓にする";
                };
            windows.ContextMenuStrip = cm;
            // Right-click first selects the row under the pointer, so the context menu acts on
            // that row and not on the previous selection.
            windows.MouseDown += (s, e) =>
                {
                    if (e.Button != MouseButtons.Right) return;
                    int i = windows.IndexFromPoint(e.Location);
                    if (i >= 0) windows.SelectedIndex = i;
                };

            Card left = MakeCard("起動中のウィンドウ", "ゲームを選んでボーダーレスに（ダブルクリックでも可）",
                windows, refreshBtn, applyBtn, restoreBtn, addBtn);

            // — 右の設定カード
            removeBtn = new FluentButton("登録を外す", false);
            removeBtn.Click += (s, e) => RemoveProfile();
            profiles.Dock = DockStyle.Fill;
            profiles.ItemHeight = Math.Min(255, Theme.Px(40));
            // Path keys take the icon of the file itself; exe-name keys go through
            // IconCache.ForExe. The second line shows only the parent folder, e.g. a key
            // C:\Games\Foo\foo.exe shows "…\Foo"; exe-name keys show none.
            profiles.IconOf = o => IsPathKey((string)o) ? IconCache.Get((string)o) : IconCache.ForExe((string)o);
            profiles.Primary = o => Path.GetFileName((string)o);
            profiles.Secondary = o =>
            {
                var k = (string)o;
                if (!IsPathKey(k)) return null;
                var d = Path.GetDirectoryName(k);
                return d != null ? "…\\" + Path.GetFileName(d) : null;
            };
            // Every profile selection reloads the settings panel from that profile.
            profiles.SelectedIndexChanged += (s, e) => { LoadProfileSettings(); UpdateButtons(); };
            profiles.MouseDoubleClick += (s, e) =>
            {
                var i = profiles.IndexFromPoint(e.Location);
                // Same rule as the window list: a double-click on a row other than the selected
                // one is ignored.
                if (i >= 0 && i == profiles.SelectedIndex) LaunchSelectedProfile();
            };
            profilesEmpty.Text = "まだありません。\n左で選んで「登録する」を押すと、次から起動するだけでボーダーレスになります。";
            profilesEmpty.Dock = DockStyle.Fill;
            profilesEmpty.TextAlign = ContentAlignment.MiddleCenter;
            subs.Add(profilesEmpty);
            var pcm = new ContextMenuStrip();
            ToolStripItem miLaunch = pcm.Items.Add("起動する", null, (s, e) => LaunchSelectedProfile());
            miLaunch.Font = new Font(miLaunch.Font, FontStyle.Bold);
            pcm.Items.Add(new ToolStripSeparator());
            ToolStripItem miProfOpen = pcm.Items.Add("ファイルの場所を開く", null, (s, e) => OpenFileLocation(PathOfSelectedProfile()));
            pcm.Items.Add("登録を外す", null, (s, e) => RemoveProfile());
            // Launch and open-location need an existing file, so both are enabled only when
            // PathOfSelectedProfile finds one.
            pcm.Opening += (s, e) =>
            {
                if (profiles.SelectedItem == null) { e.Cancel = true; return; }
                miProfOpen.Enabled = PathOfSelectedProfile() != null;
                miLaunch.Enabled = miProfOpen.Enabled;
            };
            profiles.ContextMenuStrip = pcm;
            profiles.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                int i = profiles.IndexFromPoint(e.Location);
                if (i >= 0) profiles.SelectedIndex = i;
            };

            // Holds the profile list and its empty-state label stacked in the same space;
            // UpdateButtons shows exactly one of them depending on whether any profile exists.
            var listHost = new Panel { Dock = DockStyle.Top, Height = Theme.Px(100) };
            listHost.Controls.Add(profiles);
            listHost.Controls.Add(profilesEmpty);
            BuildSettings();
            var body = new Panel { Dock = DockStyle.Fill };
            body.Controls.Add(settings);
            body.Controls.Add(listHost);
            Card right = MakeCard("登録したゲーム", "ダブルクリックで起動・設定は下で変更", body, null, removeBtn);

            var bottom = new Card { Dock = DockStyle.Bottom, Height = Theme.Px(120) };
            bottom.Layout += delegate
            {
                startup.Location = new Point(Theme.Px(16), Theme.Px(12));
                escSwitch.Location = new Point(startup.Right + Theme.Px(32), Theme.Px(12));
                sleepSwitch.Location = new Point(escSwitch.Right + Theme.Px(32), Theme.Px(12));
            };
            escSwitch.CheckedChanged += delegate { SaveAppSettings(); };
            bottom.Controls.Add(escSwitch);
            // Changing the switch applies keep-awake at once instead of waiting for the next
            // AutoApply tick.
            sleepSwitch.CheckedChanged += delegate { SaveAppSettings(); KeepAwake(sleepSwitch.Checked && GameInFront()); };
            bottom.Controls.Add(sleepSwitch);
            // BuildMiniSettings ends by calling LoadAppSettings, so the mini, Esc and keep-awake
            // switches get their saved values here, after their change handlers are attached;
            // loadingApp stops those handlers from saving during the load.
            BuildMiniSettings(bottom, Theme.Px(50));
            var hint = new Label
            {
                AutoSize = true,
                Text = "Ctrl+Alt+B 枠を外す／戻す　"
                    + "Ctrl+Alt+L マウス閉じ込め　"
                    + "Ctrl+Alt+O 小窓　"
                    + "Ctrl+Alt+PgUp／PgDn 明るさ　"
                    + "Ctrl+Alt+Home 明るさを戻す",
                Location = new Point(Theme.Px(16), Theme.Px(90))
            };
            subs.Add(hint);
            bottom.Controls.Add(startup);
            bottom.Controls.Add(hint);

            // Two columns share the width 55/45 with a single full-height row.
            var columns = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 0, 0, Theme.Px(12))
            };
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.Margin = new Padding(0, 0, Theme.Px(6), 0);
            right.Margin = new Padding(Theme.Px(6), 0, 0, 0);
            columns.Controls.Add(left, 0, 0);
            columns.Controls.Add(right, 1, 0);

            // Docking is laid out from the last-added control backwards, so the header and bottom
            // card take their space before the fill column gets the rest.
            Controls.Add(columns);
            Controls.Add(bottom);
            Controls.Add(header);

            tray.Icon = this.Icon;
            tray.Text = "PV Borderless";
            var menu = new ContextMenuStrip();
            menu.Items.Add("開く", null, (s, e) => ShowFromTray());
            // exiting tells OnFormClosing to let the close through instead of hiding to the tray.
            menu.Items.Add("終了", null, (s, e) => { exiting = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };

            // These popup-style controls are recoloured each time their handle is created, not
            // only when ApplyTheme runs.
            Themed(monitorBox, sizeBox, wBox, hBox, xBox, yBox, miniSizeBox, miniCornerBox, miniOpacityBox);
            menus.Add(cm); menus.Add(pcm); menus.Add(menu);

            // Profiles are loaded before RefreshWindows and before the first selection so KeyOf
            // and the badges can already see registrations.
            LoadProfiles();
            startup.Checked = Startup.Init();
            // The first-run question is deferred until the form has been shown and the message
            // loop is running.
            if (Startup.FirstRun) Shown += (s, e) => BeginInvoke((Action)AskStartup);
            // The handler is attached after the initial Checked assignment, so reading the current
            // startup state does not write it back.
            startup.CheckedChanged += (s, e) => Startup.Set(startup.Checked);
            RefreshWindows();
            ApplyTheme();
            // Selecting the first profile raises SelectedIndexChanged, which fills the settings
            // panel.
            if (profiles.Items.Count > 0) profiles.SelectedIndex = 0;
            ActiveControl = windows;

            // These are static events; Cleanup unsubscribes them so the process-wide event source
            // does not keep calling into a closed form.
            SystemEvents.UserPreferenceChanged += OnSystemThemeChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Program.EmergencyCleanup = EmergencyCleanup;

            // The fast timer (250 ms) follows focus; the click timer (30 ms) only runs between an
            // Esc release and the re-lock click; the main timer (2 s) does the heavier window
            // scanning.
            fastTimer.Interval = 250;
            fastTimer.Tick += (s, e) => OnFastTick();
            fastTimer.Start();
            clickTimer.Tick += (s, e) => WatchRelockClick();

            timer.Interval = 2000;
            timer.Tick += (s, e) => AutoApply();
            timer.Start();
        }

        /// <summary>
        /// Builds a card with a title row on top, a button row at the bottom and the body filling
        /// the rest; the optional headerRight control is pinned to the title row's right edge.
        /// </summary>
        Card MakeCard(string title, string sub, Control body, Control headerRight, params Control[] buttons)
        {
            Card card = new Card { Dock = DockStyle.Fill };
            Panel head = new Panel { Dock = DockStyle.Top, Height = Theme.Px(56) };
            var t = new Label { Text = title, AutoSize = true, Font = new Font("Yu Gothic UI Semibold", 11.5f), Location = new Point(0, 0) };
            var s = new Label { Text = sub, AutoSize = false, Location = new Point(0, Theme.Px(26)), Height = Theme.Px(22), AutoEllipsis = true };
            titles.Add(t); subs.Add(s);
            head.Controls.Add(t);
            head.Controls.Add(s);
            if (headerRight != null)
            {
                head.Controls.Add(headerRight);
                // Keeps headerRight flush with the right edge whenever the title row resizes.
                head.Resize += delegate { headerRight.Location = new Point(head.Width - headerRight.Width, 0); };
            }
            // The subtitle shrinks by headerRight's width plus a gap so its ellipsis stops before
            // the pinned control instead of running under it.
            head.Resize += delegate { s.Width = head.Width - (headerRight != null ? headerRight.Width + Theme.Px(8) : 0); };

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = Theme.Px(44),
                Padding = new Padding(0, Theme.Px(12), 0, 0),
                WrapContents = false
            };
            foreach (var b in buttons) footer.Controls.Add(b);

            // Body first and head last so docking lays out head and footer before the fill body.
            card.Controls.Add(body);
            card.Controls.Add(footer);
            card.Controls.Add(head);
            return card;
        }

        /// <summary>
        /// Creates the per-profile settings controls once and wires every change to
        /// OnProfileSettingChanged; the panel stays hidden until LoadProfileSettings fills it for a
        /// selected profile.
        /// </summary>
        void BuildSettings()
        {
            settings.Dock = DockStyle.Fill;
            settings.AutoScroll = true;
            settings.Visible = false;
            monitorLabel.Text = "表示するモニター";
            sizeLabel.Text = "大きさと位置";
            wLabel.Text = "幅"; hLabel.Text = "高さ"; xLabel.Text = "左から"; yLabel.Text = "上から";
            foreach (Label l in new[] { monitorLabel, sizeLabel, wLabel, hLabel, xLabel, yLabel })
            {
                l.AutoSize = true;
                subs.Add(l);
                settings.Controls.Add(l);
            }
            foreach (ComboBox cb in new[] { monitorBox, sizeBox })
            {
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.FlatStyle = FlatStyle.Flat;
                cb.SelectedIndexChanged += (s, e) => OnProfileSettingChanged();
                settings.Controls.Add(cb);
            }
            sizeBox.DropDownWidth = Theme.Px(380);
            // The index in this list is the profile's SizeMode: 0 stretch, 1 centred at a given
            // size, 2 given size and position, 3 fit keeping aspect, 4 fill keeping aspect, 5
            // integer scale, 6 automatic, 7 and 8 the two screen-capture scaler modes. GameArea,
            // ApplyTo and LayoutSettings all depend on this order.
            sizeBox.Items.AddRange(new object[] {
                "画面いっぱいに引き伸ばす（縦横比が変わることも）",
                "大きさを指定して中央に置く",
                "大きさと位置を指定する",
                "縦横比を保って収める（余白は黒）",
                "縦横比を保って埋める（端が切れる）",
                "整数倍で拡大（ドット絵向け）",
                "おまかせ",
                "ドットをくっきり拡大：整数倍（画面取り込み）",
                "ドットをくっきり拡大：シャープバイリニア（画面取り込み）"
            });
            foreach (NumericUpDown n in new[] { wBox, hBox, xBox, yBox })
            {
                // Width and height start at 100, while the left and top offsets may be negative
                // because they are measured from the chosen monitor's corner.
                n.Minimum = (n == xBox || n == yBox) ? -20000 : 100;
                n.Maximum = 20000;
                n.BorderStyle = BorderStyle.FixedSingle;
                n.ValueChanged += (s, e) => OnProfileSettingChanged();
                settings.Controls.Add(n);
            }
            foreach (ToggleSwitch t in new[] { borderSwitch, posSwitch, delaySwitch, barsSwitch, topSwitch, lockSwitch, muteSwitch, winKeySwitch, cursorSwitch })
            {
                t.CheckedChanged += (s, e) => OnProfileSettingChanged();
                settings.Controls.Add(t);
            }
            settings.Resize += delegate { LayoutSettings(); };
            settings.HandleCreated += (s, e) => Theme.SetWindowTheme(settings.Handle, Theme.Dark ? "DarkMode_Explorer" : "Explorer");
            // Stops the mouse wheel from changing these values while the panel is being scrolled.
            foreach (Control c in new Control[] { monitorBox, sizeBox, wBox, hBox, xBox, yBox }) NoWheel(c);
        }

        /// <summary>
        /// Places the settings controls top to bottom and hides those that do not apply. With the
        /// frame switch off, only the position-memory switch and the four common switches remain;
        /// with it on, the visible fields depend on the size mode.
        /// </summary>
        void LayoutSettings()
        {
            int w = settings.ClientSize.Width - Theme.Px(4);
            int half = (w - Theme.Px(12)) / 2;
            // AutoScrollPosition.Y is zero or negative, so starting from it keeps the layout in
            // place while the panel is scrolled.
            int y = settings.AutoScrollPosition.Y + Theme.Px(12);
            Action<Control, int> put = delegate (Control c, int h) { c.Location = new Point(0, y); y += h; };

            put(borderSwitch, Theme.Px(34));

            bool borderless = borderSwitch.Checked;
            foreach (Control c in new Control[] { monitorLabel, monitorBox, sizeLabel, sizeBox, topSwitch })
                c.Visible = borderless;
            // Position memory only makes sense for framed windows, so it swaps places with the
            // monitor and size settings.
            posSwitch.Visible = !borderless;

            if (borderless)
            {
                put(monitorLabel, Theme.Px(22));
                monitorBox.Width = w; put(monitorBox, Theme.Px(36));
                put(sizeLabel, Theme.Px(22));
                sizeBox.Width = w; put(sizeBox, Theme.Px(34));
            }
            else
            {
                put(posSwitch, Theme.Px(32));
            }
            delaySwitch.Visible = borderless;
            if (borderless) put(delaySwitch, Theme.Px(32));

            // Size fields appear for modes 1 and 2, offset fields only for mode 2, the black-bars
            // switch for modes 1, 2, 3, 5 and 6 (the modes that can leave uncovered screen,
            // matching wantBars in ApplyTo), and topmost only below mode 7.
            int mode = sizeBox.SelectedIndex;
            bool size = borderless && (mode == 1 || mode == 2), pos = borderless && mode == 2;
            bool bars = borderless && mode != 0 && mode != 4 && mode < 7;
            foreach (Control c in new Control[] { wLabel, hLabel, wBox, hBox })
                c.Visible = size;
            barsSwitch.Visible = bars;
            foreach (Control c in new Control[] { xLabel, yLabel, xBox, yBox })
                c.Visible = pos;

            if (size)
            {
                wLabel.Location = new Point(0, y); hLabel.Location = new Point(half + Theme.Px(12), y); y += Theme.Px(20);
                wBox.Width = half; hBox.Width = half;
                wBox.Location = new Point(0, y); hBox.Location = new Point(half + Theme.Px(12), y); y += Theme.Px(32);
            }
            if (pos)
            {
                xLabel.Location = new Point(0, y); yLabel.Location = new Point(half + Theme.Px(12), y); y += Theme.Px(20);
                xBox.Width = half; yBox.Width = half;
                xBox.Location = new Point(0, y); yBox.Location = new Point(half + Theme.Px(12), y); y += Theme.Px(32);
            }
            if (bars) put(barsSwitch, Theme.Px(32));

            y += Theme.Px(4);
            topSwitch.Visible = borderless && mode < 7;
            if (topSwitch.Visible) put(topSwitch, Theme.Px(32));

            put(lockSwitch, Theme.Px(32));
            put(muteSwitch, Theme.Px(32));
            put(winKeySwitch, Theme.Px(32));
            put(cursorSwitch, Theme.Px(32));
        }

        // ポップアップ系コントロールの配色（ドロップダウン・メニュー・スクロールバー）
        void ThemeControl(Control c)
        {
            c.BackColor = Theme.ControlFill;
            c.ForeColor = Theme.Text;
            if (c.IsHandleCreated) Theme.SetWindowTheme(c.Handle, Theme.Dark ? "DarkMode_CFD" : "Explorer");
        }

        // ハンドルが作られるたびに配色を当て直す
        void Themed(params Control[] cs)
        {
            foreach (Control c in cs)
            {
                themed.Add(c);
                c.HandleCreated += (s, e) => ThemeControl(c);
            }
        }

        /// <summary>
        /// Turns a wheel turn over one of these controls into panel scrolling. The scroll position
        /// getter returns a negative Y, so -p.Y is the current offset; one notch (delta 120) moves
        /// Theme.Px(40) down or up, and the result is clamped at 0.
        /// </summary>
        void NoWheel(Control c)
        {
            c.MouseWheel += delegate (object s, MouseEventArgs e)
            {
                var he = e as HandledMouseEventArgs;   // 縦スクロールは親パネルへ通す
                if (he != null) he.Handled = true;
                var p = settings.AutoScrollPosition;
                settings.AutoScrollPosition = new Point(0, Math.Max(0, -p.Y - e.Delta * Theme.Px(40) / 120));
            };
        }

        /// <summary>
        /// Reapplies the current theme colours to the whole form, the lists, the tracked popup
        /// controls and the context menus, then repaints everything.
        /// </summary>
        void ApplyTheme()
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            foreach (Control c in this.Controls) PaintTree(c);
            foreach (var l in titles) l.ForeColor = Theme.Text;
            foreach (var l in subs) l.ForeColor = Theme.SubText;
            windows.ApplyTheme();
            profiles.ApplyTheme();
            foreach (var c in themed) ThemeControl(c);
            foreach (var m in menus)
            {
                m.Renderer = new MenuRenderer();
                m.BackColor = Theme.Card;
                m.ForeColor = Theme.Text;
            }
            if (settings.IsHandleCreated) Theme.SetWindowTheme(settings.Handle, Theme.Dark ? "DarkMode_Explorer" : "Explorer");
            if (IsHandleCreated) Theme.ApplyTitleBar(Handle);
            Invalidate(true);
        }

        /// <summary>
        /// Controls anywhere inside a Card get the card colour, everything else the page colour;
        /// Cards and FluentLists keep their own BackColor, and the recursion covers every nested
        /// child.
        /// </summary>
        void PaintTree(Control c)
        {
            bool onCard = false;
            for (Control p = c.Parent; p != null; p = p.Parent) if (p is Card) { onCard = true; break; }
            if (!(c is Card) && !(c is FluentList)) c.BackColor = onCard ? Theme.Card : Theme.Bg;
            c.ForeColor = Theme.Text;
            foreach (Control ch in c.Controls) PaintTree(ch);
        }

        /// <summary>
        /// Queued with BeginInvoke so the reapply runs on the UI thread, later, after the event
        /// handler returns.
        /// </summary>
        void OnDisplayChanged(object sender, EventArgs e)
        {
            if (IsHandleCreated) BeginInvoke((Action)ReapplyAll);
        }

        /// <summary>
        /// Only a resume from sleep triggers a reapply; other power mode changes are ignored.
        /// </summary>
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume && IsHandleCreated) BeginInvoke(new Action(ReapplyAll));
        }

        /// <summary>
        /// Re-fits every window this tool has changed after a display or power change. Windows that
        /// cannot be handled right now, and all of them while an exclusive full-screen app is
        /// running, go to pendingReapply for AutoApply to retry.
        /// </summary>
        void ReapplyAll()
        {
            if (cleanedUp) return;
            Gamma.Forget();

            // 排他的フルスクリーン中は触らず、あとで当て直す
            if (Borderless.ExclusiveFullscreen())
            {
                foreach (IntPtr h in Borderless.SavedStates.Keys) pendingReapply.Add(h);
                return;
            }

            foreach (IntPtr h in Borderless.SavedStates.Keys.ToList())
            {
                if (!Native.IsWindow(h)) continue;
                if (Native.IsIconic(h) || !Native.IsWindowVisible(h) || !Borderless.Responsive(h))
                {
                    // 最小化・非表示・応答なしの窓は、戻ってから当て直す
                    pendingReapply.Add(h);
                    continue;
                }
                // Mini windows get their corner layout rebuilt for the new screen size rather than
                // the full-screen layout.
                if (minis.Contains(h)) { MakeMini(h); continue; }
                string exe;
                exeOfWindow.TryGetValue(h, out exe);
                ApplyTo(h, exe);
            }

            // The monitor choices in the settings panel are rebuilt because monitors may have been
            // added or removed.
            if (profiles.SelectedItem != null) LoadProfileSettings();
        }

        // 異常終了の前に呼ばれる片付け。どこで失敗しても残りは続ける
        void EmergencyCleanup()
        {
            // Overlays are hidden first so nothing is left covering the screen; each step has its
            // own try so one failure cannot stop the later restores.
            try
            {
                foreach (Scaler sc in scalers.Values.ToList()) { sc.StopRendering(); Native.ShowWindow(sc.Handle, Native.SW_HIDE); }
            }
            catch { }
            try
            {
                foreach (var bd in backdrops.Values.ToList()) Native.ShowWindow(bd.Handle, Native.SW_HIDE);
            }
            catch { }
            try { Borderless.Clip(IntPtr.Zero, null); }
            catch { }
            try { CursorHider.Show(); }
            catch { }
            try { Gamma.RestoreAll(); }
            catch { }
            try { MouseSpeed.Restore(); }
            catch { }
            try
            {
                foreach (var kv in mutedPids.ToList()) if (kv.Value) AudioMute.Set(kv.Key, false, PathOfPid(kv.Key));
            }
            catch { }
            // ハングした窓は触らない
            try
            {
                foreach (IntPtr h in Borderless.SavedStates.Keys.ToList())
                    if (!Native.IsHungAppWindow(h)) Borderless.Restore(h);
            }
            catch { }
        }

        /// <summary>
        /// Only the preference categories that can change colours reload the theme; the reload is
        /// queued to the UI thread.
        /// </summary>
        void OnSystemThemeChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.General
             && e.Category != UserPreferenceCategory.Color
             && e.Category != UserPreferenceCategory.Accessibility) return;
            BeginInvoke((Action)(() => { Theme.Load(); ApplyTheme(); }));
        }

        /// <summary>
        /// Work that needs the window handle: the title bar theme, the global hotkeys, the message
        /// filter and the keyboard hook are all set up once the handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(Handle);

            var failed = new List<string>();
            var hotkeys = new[]
            {
                Tuple.Create(HOTKEY_BORDERLESS, Keys.B, "B"),
                Tuple.Create(HOTKEY_LOCK, Keys.L, "L"),
                Tuple.Create(HOTKEY_MINI, Keys.O, "O"),
                Tuple.Create(HOTKEY_BRIGHT, Keys.PageUp, "PageUp"),
                Tuple.Create(HOTKEY_DARK, Keys.PageDown, "PageDown"),
                Tuple.Create(HOTKEY_GAMMA_RESET, Keys.Home, "Home")
            };
            // Each hotkey is Ctrl+Alt plus a key, with MOD_NOREPEAT so holding the combination
            // fires once. A failure usually means another program already owns that combination,
            // and its name is collected for the user.
            foreach (var k in hotkeys)
                if (!Native.RegisterHotKey(Handle, k.Item1,
                    Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_NOREPEAT, (uint)k.Item2))
                    failed.Add("Ctrl+Alt+" + k.Item3);
            // Lets the show and exit messages through the message filter, so another instance can
            // still reach this window when it runs with higher rights.
            Native.ChangeWindowMessageFilterEx(Handle, Program.ShowMessage, Native.MSGFLT_ALLOW, IntPtr.Zero);
            Native.ChangeWindowMessageFilterEx(Handle, Program.ExitMessage, Native.MSGFLT_ALLOW, IntPtr.Zero);

            // When started hidden in the tray the failure message is kept for ShowFromTray;
            // otherwise it is shown once the message loop is running.
            if (failed.Count > 0 && startInTray)
            {
                failedHotkeys = string.Join("、", failed);
            }
            if (failed.Count > 0 && !startInTray)
                BeginInvoke((Action)(() => MessageBox.Show(this,
                    string.Join("、", failed) + " は他のアプリが使っているため、このツールでは使えません。",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information)));

            // The hook callback can arrive after the form is gone, so BeginInvoke is wrapped in a
            // try; the release itself runs on the UI thread and only when the Esc option is on.
            winKeyHook.EscHeld = () =>
            {
                try { BeginInvoke((Action)(() => { if (escSwitch.Checked) ReleaseMouse(); })); }
                catch { }
            };
            winKeyHook.Install();
        }

        /// <summary>
        /// Handles the private show and exit messages, session end and the global hotkeys;
        /// everything except the show and exit messages still reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // A zero message id is never treated as a match, so an unset id cannot be confused
            // with another message.
            if (m.Msg == Program.ShowMessage && Program.ShowMessage != 0) { ShowFromTray(); return; }
            if (m.Msg == Program.ExitMessage && Program.ExitMessage != 0) { exiting = true; Close(); return; }

            // A nonzero wParam means the session really is ending, so windows are restored before
            // the process is ended; Cleanup is idempotent, so a later close does no harm.
            if (m.Msg == Native.WM_ENDSESSION && m.WParam != IntPtr.Zero) Cleanup();

            if (m.Msg == Native.WM_HOTKEY)
            {
                // While any mini window exists, the mini hotkey puts all of them back instead of
                // shrinking the foreground window.
                if (m.WParam.ToInt32() == HOTKEY_MINI && minis.Count > 0)
                {
                    foreach (IntPtr h in minis.ToList()) ToggleMini(h);
                    UpdateButtons();
                }
                else
                {
                // Hotkeys act on the foreground window, but never on this tool's own process, an
                // unresponsive window or the taskbar, desktop and similar shell windows.
                IntPtr h = Native.GetForegroundWindow();
                if (h != IntPtr.Zero && Borderless.ProcessId(h) != Borderless.SelfPid
                    && Borderless.Responsive(h) && !IsShell(h))
                {
                    if (m.WParam.ToInt32() == HOTKEY_BORDERLESS)
                    {
                        if (Borderless.IsApplied(h)) ManualRestore(h);
                        else ApplyTo(h, KeyOfWindow(h));
                        UpdateButtons();
                    }
                    else if (m.WParam.ToInt32() == HOTKEY_MINI)
                    {
                        ToggleMini(h);
                        UpdateButtons();
                    }
                    else if (m.WParam.ToInt32() == HOTKEY_BRIGHT) AdjustGamma(h, 0.1f);
                    else if (m.WParam.ToInt32() == HOTKEY_DARK) AdjustGamma(h, -0.1f);
                    else if (m.WParam.ToInt32() == HOTKEY_GAMMA_RESET) AdjustGamma(h, 0f);
                    else if (m.WParam.ToInt32() == HOTKEY_LOCK)
                    {
                        // 今の閉じ込め状態を反転する
                        lockOverride[h] = !WantsClip(h);
                        OnFastTick();
                    }
                }
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Minimizing the form hides it to the tray instead of leaving it on the taskbar.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Minimized) HideToTray();
        }

        /// <summary>
        /// Each activation rescans the running windows so the list is current when the user comes
        /// back.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            RefreshWindows();
        }

        /// <summary>
        /// A user close only hides to the tray; the tray menu's exit and the exit message set
        /// exiting so the close goes through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !exiting)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Saves the answer straight away, Yes or No, so the first-run question is not asked again.
        /// </summary>
        void AskStartup()
        {
            var r = MessageBox.Show(this,
                "パソコンを起動したときに PV Borderless も自動で起動しますか？\n\n" +
                "自動で起動しておくと、登録したゲームを起動するだけでボーダーレスになります。\n" +
                "あとから画面下の「Windows の起動時に起動する」で変えられます。",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            startup.Checked = (r == DialogResult.Yes);
            Startup.Set(startup.Checked);   // 選択を保存
        }

        /// <summary>
        /// The balloon explaining that the tool keeps running is shown at most once per run.
        /// </summary>
        void HideToTray()
        {
            Hide();
            tray.Visible = true;
            if (!trayTipShown)
            {
                trayTipShown = true;
                tray.ShowBalloonTip(4000, "PV Borderless", "タスクトレイで動いています。終了するときはアイコンを右クリックして「終了」を選んでください。", ToolTipIcon.Info);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Cleanup();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Undoes everything this tool changed. Both WM_ENDSESSION and OnFormClosed call it, and
        /// cleanedUp makes the second call a no-op. The timers are stopped before windows are
        /// restored so no tick reapplies a profile halfway through.
        /// </summary>
        void Cleanup()
        {
            if (cleanedUp) return;
            cleanedUp = true;
            if (posDirty)   // いじった直後に閉じてもサイズを落とさない
            {
                posDirty = false;
                SaveProfiles();
            }
            SystemEvents.UserPreferenceChanged -= OnSystemThemeChanged;
            SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            // The ids run from the first to the last HOTKEY_ constant registered in OnHandleCreated.
            for (int i = HOTKEY_BORDERLESS; i <= HOTKEY_GAMMA_RESET; i++) Native.UnregisterHotKey(Handle, i);
            winKeyHook.Uninstall();
            // Timers stop here, before the restore loop, so AutoApply or OnFastTick cannot act on
            // windows that are being put back.
            fastTimer.Stop();
            clickTimer.Stop();
            timer.Stop();
            // ハングした窓は触らない
            foreach (IntPtr h in Borderless.SavedStates.Keys.ToList())
                if (!Native.IsHungAppWindow(h)) RestoreWindow(h);
            // 保留中のミュート操作は捨て、消していた音はその場で戻す
            AudioMute.DropPending();
            foreach (var kv in mutedPids)
                if (kv.Value) AudioMute.Set(kv.Key, false, PathOfPid(kv.Key));
            // 閉じ込め・カーソル・明るさ・マウス速度を元に戻す
            Borderless.Clip(IntPtr.Zero, null);
            CursorHider.Show();
            Gamma.RestoreAll();
            MouseSpeed.Restore();
            KeepAwake(false);
            tray.Visible = false;
        }

        /// <summary>
        /// When started for the tray, the first show creates the handle (needed for hotkeys and
        /// messages) but keeps the form hidden and shows the tray icon; once the handle exists
        /// later Show calls behave normally.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (startInTray && !IsHandleCreated)
            {
                CreateHandle();
                tray.Visible = true;
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Reports any hotkeys that failed at a tray start, once, then shows and activates the form
        /// and hides the tray icon.
        /// </summary>
        void ShowFromTray()
        {
            if (failedHotkeys != null)
            {
                var msg = failedHotkeys + " は他のアプリが使っているため、このツールでは使えません。";
                failedHotkeys = null;
                BeginInvoke((Action)(() => MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information)));
            }
            Show();
            WindowState = FormWindowState.Normal;
            tray.Visible = false;
            Activate();
        }

        // 登録がパスならパスで、exe 名なら exe 名で引く
        string KeyOf(string path, string exe)
        {
            // Resolves a window to a profile key: a registered full path wins, then a registered
            // exe name, and if neither is registered the path (or the exe name when the path is
            // null). Example: only "game.exe" registered and the window at C:\x\game.exe gives
            // "game.exe"; nothing registered gives "C:\x\game.exe".
            if (path != null && autoExes.ContainsKey(path)) return path;
            if (exe != null && autoExes.ContainsKey(exe)) return exe;
            return path ?? exe;
        }

        string KeyOf(WinItem w) { return KeyOf(w.Path, w.Exe); }
        /// <summary>
        /// Same lookup for a bare handle, reading the path and exe name from the window's process.
        /// </summary>
        string KeyOfWindow(IntPtr h) { return KeyOf(Borderless.ExePath(h), Borderless.ExeName(h)); }

        /// <summary>
        /// A key containing a backslash is treated as a full path; anything else as a bare exe
        /// name.
        /// </summary>
        static bool IsPathKey(string key) { return key != null && key.IndexOf('\\') >= 0; }

        /// <summary>
        /// Returns null for a null key or an unregistered one.
        /// </summary>
        Profile ProfileOf(string exe) { Profile p; return exe != null && autoExes.TryGetValue(exe, out p) ? p : null; }

        // プロファイルで選んだモニター。範囲外・切断済みなら全画面にしていたモニターへ戻す
        static Rectangle MonitorArea(IntPtr h, Profile pr)
        {
            if (pr != null && pr.Monitor == "*")  // 横一列に並んだモニター全部にまたがる
            {
                // Example: three 1920x1080 monitors side by side with tops at 0 give a 5760x1080
                // rectangle; a portrait monitor beside them has a different height and is left
                // out.
                var main = Screen.PrimaryScreen.Bounds;
                Rectangle u = main;
                foreach (var s in Screen.AllScreens)
                    if (s.Bounds.Top == main.Top && s.Bounds.Height == main.Height)   // 高さが違うモニターは足さない
                        u = Rectangle.Union(u, s.Bounds);
                return u;
            }
            if (pr != null && pr.Monitor != "")
            {
                var s = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == pr.Monitor);
                if (s != null) return s.Bounds;
            }
            Saved sv;
            if (Borderless.SavedStates.TryGetValue(h, out sv))
                return Borderless.MonitorOfRect(Rectangle.FromLTRB(sv.Rect.Left, sv.Rect.Top, sv.Rect.Right, sv.Rect.Bottom));
            // Reached when no device is chosen or the chosen one is gone and the window has no
            // saved pre-borderless rectangle: its current monitor is used.
            return Borderless.MonitorOf(h);
        }

        // ゲーム本体が描く広さ（黒帯なし／整数倍拡大）
        Rectangle GameArea(IntPtr h, Rectangle area, Profile pr)
        {
            // Worked example for area 1920x1080 and original client 640x480 (sx 3, sy 2.25): mode
            // 3 gives 1440x1080 at x+240; mode 4 gives 1920x1440 at y-180; mode 5 gives 2x,
            // 1280x960 at (320, 60). Modes 1 and 2 use the profile's W and H, centred or at the X
            // and Y offset. Without a recorded original size the whole area is returned.
            if (pr == null || pr.SizeMode == 0) return area;
            if (pr.SizeMode == 1) return new Rectangle(area.X + (area.Width - pr.W) / 2, area.Y + (area.Height - pr.H) / 2, pr.W, pr.H);
            if (pr.SizeMode == 2) return new Rectangle(area.X + pr.X, area.Y + pr.Y, pr.W, pr.H);
            Size cl;
            if (!originalClient.TryGetValue(h, out cl) || cl.Width <= 0 || cl.Height <= 0) return area;
            double sx = (double)area.Width / cl.Width, sy = (double)area.Height / cl.Height;
            int mode = pr.SizeMode;
            if (mode == 6)    // おまかせ：整数倍に近ければ整数倍、そうでなければ縦横比を保って収める
            {
                double small = Math.Min(sx, sy);
                if (Math.Abs(sx - sy) / small < 0.01) return area;   // 縦横比が同じなら差がない
                // With the numbers above, |3 - 2.25| / 2.25 is about 0.33, floor(2.25) = 2 and 2 /
                // 2.25 is about 0.89, so mode 6 picks integer scaling (mode 5). A factor below 2,
                // or one where the integer step loses more than 15 percent, falls back to fit
                // (mode 3).
                mode = Math.Floor(small) >= 2 && Math.Floor(small) / small >= 0.85 ? 5 : 3;
            }
            // The integer mode never goes below 1x, so a window larger than the screen is drawn at
            // its own size and centred, possibly past the edges.
            double ratio = mode == 4 ? Math.Max(sx, sy) : mode == 3 ? Math.Min(sx, sy) : Math.Max(1.0, Math.Floor(Math.Min(sx, sy)));
            int w = (int)Math.Round(cl.Width * ratio), hh = (int)Math.Round(cl.Height * ratio);
            return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - hh) / 2, w, hh);
        }

        // 手動で戻した窓は自動では当て直さない
        void ManualRestore(IntPtr h) { if (RestoreWindow(h)) manualRestored.Add(h); }

        /// <summary>
        /// Makes one window borderless according to its profile (or plain full monitor without one)
        /// and sets up its scaler or black backdrop. resetCount is false when TryAutoApply calls
        /// it, so the 3-attempt cap survives its own reapplies; a manual apply clears the count and
        /// the manual-restore mark.
        /// </summary>
        void ApplyTo(IntPtr h, string exe, bool resetCount = true)
        {
            if (!Native.IsWindow(h) || Native.IsHungAppWindow(h)) return;
            manualRestored.Remove(h);
            topState.Remove(h);
            if (resetCount) reapplyCount.Remove(h);

            // A mini window is first put back to its saved state so the borderless layout starts
            // from the real window, not the shrunken one.
            if (minis.Contains(h))
            {
                if (!RestoreWindow(h)) return;
            }

            Profile pr = ProfileOf(exe);
            if (exe != null) exeOfWindow[h] = exe;

            // The original client size is taken once, before the first change; a minimized window
            // is restored first because its client size would otherwise be empty.
            if (!Borderless.IsApplied(h) && !originalClient.ContainsKey(h))
            {
                if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
                var cl = Borderless.ClientOnScreen(h).Size;
                if (cl.Width > 0 && cl.Height > 0) originalClient[h] = cl;
            }

            Rectangle area = MonitorArea(h, pr);

            // Modes 7 and 8 keep the game at its original size, centred, and let a Scaler draw it
            // enlarged over the whole area. If the scaler cannot start, the window is re-fitted
            // with mode 3 (fit keeping aspect) instead.
            bool render = pr != null && pr.SizeMode >= 7;
            if (render)
            {
                Size cl;
                if (!originalClient.TryGetValue(h, out cl) || cl.Width <= 0 || cl.Height <= 0) cl = new Size(640, 480);
                var first = new Rectangle(area.X + (area.Width - cl.Width) / 2, area.Y + (area.Height - cl.Height) / 2, cl.Width, cl.Height);
                if (!ApplyOrWarn(h, first, false)) return;
                Borderless.SetVisibleArea(h, null);
                // Mode 7 maps to scaler mode 0 and mode 8 to scaler mode 1.
                if (!StartScaler(h, area, pr.SizeMode == 7 ? 0 : 1))
                {
                    render = false;
                    Profile fb = new Profile { SizeMode = 3 };
                    if (!ApplyOrWarn(h, GameArea(h, area, fb), pr.Topmost && Native.GetForegroundWindow() == h)) return;
                }
            }
            else
            {
                // Leaving a scaler mode must stop any scaler still attached to this window.
                StopScaler(h);
                Rectangle gameArea = GameArea(h, area, pr);
                // Topmost is set only when the window is in front at this moment; OnFastTick
                // switches it on and off as focus moves afterwards.
                if (!ApplyOrWarn(h, gameArea, pr != null && pr.Topmost && Native.GetForegroundWindow() == h)) return;
                // When the game area spills past the monitor (fill mode, or offsets in mode 2),
                // the visible part is limited to the overlap with the monitor.
                if (area.Contains(gameArea)) Borderless.SetVisibleArea(h, null);
                else Borderless.SetVisibleArea(h, Rectangle.Intersect(area, gameArea));
            }

            Backdrop bd;
            // An existing backdrop is replaced when bars are no longer wanted or the target
            // monitor changed, so it always covers exactly the current area.
            bool wantBars = pr != null && pr.SizeMode != 0 && pr.SizeMode != 4 && !render && pr.BlackBars;
            if (backdrops.TryGetValue(h, out bd) && (!wantBars || bd.Bounds != area)) { bd.Close(); backdrops.Remove(h); bd = null; }
            if (wantBars && bd == null)
            {
                bd = new Backdrop(h, area);
                bd.Show();
                backdrops[h] = bd;
            }
            if (bd != null)
            {
                // Unless the profile keeps the game topmost, the backdrop is forced non-topmost so
                // it cannot cover other windows; then it is placed behind the game.
                if (pr == null || !pr.Topmost) Native.SetWindowPos(bd.Handle, new IntPtr(Native.HWND_NOTOPMOST), 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                bd.KeepBehindGame();
            }
        }

        // 適用に失敗したとき例外を出さず、メッセージだけ出して呼び出し側を止める
        bool ApplyOrWarn(IntPtr h, Rectangle target, bool topmost)
        {
            // Returns false without throwing; the rights message is shown once per run, only when
            // the window is in the denied set, and is queued so the caller continues first.
            if (Borderless.Apply(h, target, topmost)) return true;
            if (Borderless.Denied.Contains(h) && !deniedShown)
            {
                deniedShown = true;
                BeginInvoke((Action)(() => MessageBox.Show(this,
                    "このゲームは管理者として実行されているため、ボーダーレスにできません。\n"
                  + "PV Borderless も右クリック →「管理者として実行」で起動すると使えます。",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information)));
            }
            return false;
        }

        /// <summary>
        /// Reuses a running scaler for the same area and only changes its mode; a different area
        /// replaces it. Returns false if the scaler cannot start, after telling the user once per
        /// run.
        /// </summary>
        bool StartScaler(IntPtr h, Rectangle area, int mode)
        {
            Scaler scaler;
            if (scalers.TryGetValue(h, out scaler))
            {
                if (scaler.Bounds == area) { scaler.Mode = mode; return true; }
                StopScaler(h);
            }
            scaler = new Scaler(h, area, mode);
            if (!scaler.Start())
            {
                scaler.Close();
                if (!scalerUnsupportedShown)
                {
                    scalerUnsupportedShown = true;
                    MessageBox.Show(this, "この Windows では「ドットをくっきり拡大」が使えません（Windows 10 バージョン 2004 以降が必要です）。", Text);
                }
                return false;
            }
            scalers[h] = scaler;
            try
            {
                // A window reporting 96 DPI while the screen scale is above 1 is stretched by the
                // system before capture, so the user is told how to change that; the try keeps a
                // failing DPI query from breaking the apply.
                uint dpi = Native.GetDpiForWindow(h);
                if (dpi == 96 && Theme.S > 1.01f && !dpiTipShown)
                {
                    dpiTipShown = true;
                    BeginInvoke((Action)(() => MessageBox.Show(this,
                        "このゲームは高 DPI に対応していないため、Windows が先に引き伸ばしてぼやけることがあります。\n\n"
                      + "くっきりさせるには、ゲームの exe を右クリック →「プロパティ」→「互換性」→「高 DPI 設定の変更」で、\n"
                      + "「高い DPI スケールの動作を上書きします」をオンにして「アプリケーション」を選んでください。",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information)));
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Does nothing if the window has no scaler.
        /// </summary>
        void StopScaler(IntPtr h)
        {
            Scaler s;
            if (!scalers.TryGetValue(h, out s)) return;
            s.Close();
            scalers.Remove(h);
        }

        /// <summary>
        /// Only when Borderless.Restore succeeds are the scaler, backdrop, lock override, mini mark
        /// and original size dropped; on failure everything stays as it was and false is returned.
        /// </summary>
        bool RestoreWindow(IntPtr h)
        {
            if (!Borderless.Restore(h)) return false;

            StopScaler(h);
            Backdrop bd;
            if (backdrops.TryGetValue(h, out bd))
            {
                bd.Close();
                backdrops.Remove(h);
            }
            lockOverride.Remove(h);
            minis.Remove(h);
            originalClient.Remove(h);
            return true;
        }

        /// <summary>
        /// The hotkey override decides when present; otherwise the profile must ask for the lock,
        /// and mini or hand-restored windows are never locked.
        /// </summary>
        bool WantsClip(IntPtr h)
        {
            bool ov;
            if (lockOverride.TryGetValue(h, out ov)) return ov;
            string exe; exeOfWindow.TryGetValue(h, out exe);
            Profile pr = ProfileOf(exe);
            return pr != null && pr.LockMouse && !minis.Contains(h) && !IsManuallyWindowed(h, pr);
        }

        /// <summary>
        /// Taskbars, the desktop and system UI windows, plus anything Borderless does not count as
        /// a candidate, are excluded from hotkey actions.
        /// </summary>
        static bool IsShell(IntPtr h)
        {
            string cls = Borderless.ClassName(h);
            return cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "Progman"
                || cls == "WorkerW" || cls == "Windows.UI.Core.CoreWindow" || !Borderless.IsCandidate(h);
        }

        // ゲームを最前面から降ろし、いま前にある窓の少し下へ戻す
        static void DropTopmost(IntPtr h, IntPtr fg)
        {
            // First drops the topmost flag, then, if the current foreground window is a different
            // non-topmost window, slides the game directly behind it in the z-order.
            Native.SetWindowPos(h, new IntPtr(Native.HWND_NOTOPMOST), 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            if (fg != IntPtr.Zero && fg != h && (Native.GetWindowLong(fg, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) == 0)
                Native.SetWindowPos(h, fg, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        // 枠を外した登録ゲームは、選んだモニターの中に閉じ込める
        Rectangle? ClipArea(IntPtr h)
        {
            // Registered borderless windows are clipped to their profile's monitor area; for
            // others null is handed to Borderless.Clip.
            string exe;
            Profile pr = exeOfWindow.TryGetValue(h, out exe) ? ProfileOf(exe) : null;
            return pr != null && Borderless.IsApplied(h) ? MonitorArea(h, pr) : (Rectangle?)null;
        }

        // 前面の窓に合わせて、キー抑止・閉じ込め・明るさ・カーソル・最前面・音を切り替える
        void OnFastTick()
        {
            // Runs every 250 ms and on demand after hotkeys and setting changes. It looks only at
            // the current foreground window and the tracked maps, so it must stay cheap.
            IntPtr fg = Native.GetForegroundWindow();
            winKeyHook.BlockedWindows = WinKeyBlockedWindows();
            bool inGame = GameInFront();
            // The hook is refreshed when the in-game state flips or a different game window comes
            // to the front.
            if (inGame != hookOn || (inGame && fg != lastFgForHook))
            {
                winKeyHook.Refresh(inGame);
                hookOn = inGame;
            }
            lastFgForHook = fg;

            // 前に出た登録ゲームの窓は、定期検査を待たずに当てる
            if (fg != IntPtr.Zero && fg != lastCheckedFg && fg != Handle && !exeOfWindow.ContainsKey(fg)
                && autoExes.Count > 0 && Borderless.IsCandidate(fg)
                && Native.GetWindow(fg, Native.GW_OWNER) == IntPtr.Zero   // 持ち主のいる窓は除く
                && !(Control.FromHandle(fg) is Form))
            {
                // A newly focused top-level window that is not this tool's own form, has no owner
                // and matches a registration is recorded and applied at once, instead of waiting
                // up to 2 s for AutoApply.
                lastCheckedFg = fg;
                string key = KeyOfWindow(fg);
                Profile fgProfile;
                if (autoExes.TryGetValue(key, out fgProfile))
                {
                    exeOfWindow[fg] = key;
                    if (fgProfile.Borderless && TryAutoApply(fg, key, fgProfile)) UpdateButtons();
                }
            }

            // Moving focus away from the released window ends the Esc release, so the lock comes
            // back when the game is focused again.
            if (escReleased != IntPtr.Zero && fg != escReleased) EndRelease();

            bool scaling = fg != IntPtr.Zero && scalers.ContainsKey(fg) && !Native.IsIconic(fg);
            // A scaled window is always clipped even without the lock option, unless it is
            // minimized, a mini window or the Esc-released window.
            if (fg != IntPtr.Zero && fg != escReleased && !minis.Contains(fg) && !Native.IsIconic(fg) && (WantsClip(fg) || scaling))
            {
                Borderless.Clip(fg, ClipArea(fg));
                clipping = true;
            }
            else if (clipping)
            {
                Borderless.Clip(IntPtr.Zero, null);
                clipping = false;
            }

            // Gamma is touched only when the foreground window wants a non-default value or a ramp
            // is still active. Every monitor overlapping the window's clip area (or its monitor)
            // gets its gamma, the rest 1; e.g. a game at 1.2 on the second monitor sets that
            // monitor to 1.2 and the others back to 1.
            float gamma = fg != IntPtr.Zero ? GammaOf(fg) : 1f;
            if (Math.Abs(gamma - 1f) > 0.001f || Gamma.AnyActive)
            {
                Rectangle lit = Rectangle.Empty;
                if (fg != IntPtr.Zero) lit = ClipArea(fg) ?? Borderless.MonitorOf(fg);
                foreach (Screen sc in Screen.AllScreens)
                {
                    Rectangle overlap = Rectangle.Intersect(sc.Bounds, lit);
                    Gamma.Set(sc.DeviceName, overlap.Width > 0 && overlap.Height > 0 ? gamma : 1f);
                }
            }

            string fgExe;
            Profile pr = fg != IntPtr.Zero && exeOfWindow.TryGetValue(fg, out fgExe) ? ProfileOf(fgExe) : null;
            // Records the time of the last cursor movement; the cursor is hidden after 3 seconds
            // without movement.
            Point cur = Cursor.Position;
            if (cur != lastCursor)
            {
                lastCursor = cur;
                lastMove = DateTime.Now;
            }
            bool hide = pr != null && pr.HideCursor && !minis.Contains(fg) && !IsManuallyWindowed(fg, pr)
                && fg != escReleased && (DateTime.Now - lastMove).TotalSeconds >= 3;
            // Over a scaled window the cursor is always hidden and mouse speed is reduced by the
            // scaler's current scale; otherwise the normal speed is restored.
            if (scaling && fg != escReleased) hide = true;
            Scaler fgScaler;
            if (scaling && fg != escReleased && scalers.TryGetValue(fg, out fgScaler)) MouseSpeed.Slow(fgScaler.CurrentScale);
            else MouseSpeed.Restore();
            if (hide) CursorHider.Hide();
            else CursorHider.Show();

            // 最前面は前にいる間だけ。応答のない窓は 2 秒おいて試し直す
            foreach (var kv in exeOfWindow.ToList())
            {
                // Only registered, topmost-enabled borderless windows that are neither mini nor
                // scaled are handled; others lose their recorded state so a later change starts
                // fresh.
                Profile tp = ProfileOf(kv.Value);
                if (tp == null || !tp.Topmost || !Borderless.IsApplied(kv.Key) || minis.Contains(kv.Key) || scalers.ContainsKey(kv.Key))
                {
                    topState.Remove(kv.Key);
                    continue;
                }
                bool front = fg == kv.Key;
                bool was;
                if (topState.TryGetValue(kv.Key, out was) && was == front) continue;
                int retryAt;
                // The subtraction wraps with TickCount, so a negative difference means the retry
                // time has not come yet, even across the counter's wraparound.
                if (topRetryAt.TryGetValue(kv.Key, out retryAt) && Environment.TickCount - retryAt < 0) continue;
                if (!Borderless.Responsive(kv.Key))
                {
                    topRetryAt[kv.Key] = Environment.TickCount + 2000;
                    continue;
                }
                topRetryAt.Remove(kv.Key);
                if (front) Native.SetWindowPos(kv.Key, new IntPtr(Native.HWND_TOPMOST), 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                else DropTopmost(kv.Key, fg);
                topState[kv.Key] = front;
            }

            // Scalers whose window closed or lost its borderless state are closed; the rest are
            // shown only while their game is in front, not minimized and not Esc-released.
            foreach (var kv in scalers.ToList())
            {
                if (!Native.IsWindow(kv.Key) || !Borderless.IsApplied(kv.Key))
                {
                    kv.Value.Close();
                    scalers.Remove(kv.Key);
                    continue;
                }
                bool show = fg == kv.Key && fg != escReleased && !Native.IsIconic(kv.Key);
                bool wasShowing = kv.Value.Showing;
                kv.Value.SetShowing(show);
                // When a scaler becomes visible the mini windows are raised above it again,
                // asynchronously so a busy mini window cannot stall this tick.
                if (show && !wasShowing)   // 拡大画面の上に小窓を出し直す
                    foreach (IntPtr mini in minis)
                        Native.SetWindowPos(mini, new IntPtr(Native.HWND_TOPMOST), 0, 0, 0, 0,
                            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | 0x4000);   // SWP_ASYNCWINDOWPOS
            }

            // Backdrops follow their game: closed with it, hidden while it is minimized or hidden,
            // shown again behind it when it returns.
            foreach (var kv in backdrops.ToList())
            {
                if (!Native.IsWindow(kv.Key) || !Borderless.IsApplied(kv.Key))
                {
                    kv.Value.Close();
                    backdrops.Remove(kv.Key);
                    continue;
                }
                bool visible = !Native.IsIconic(kv.Key) && Native.IsWindowVisible(kv.Key);
                if (!visible)
                {
                    if (kv.Value.Visible) kv.Value.Hide();
                    continue;
                }
                if (!kv.Value.Visible)
                {
                    kv.Value.Show();
                    kv.Value.KeepBehindGame();
                }
                // A backdrop must never be topmost when its game is not, or
                // it would cover the game. It is also pushed directly behind the game whenever the
                // game is in front or the two topmost states differ.
                bool gameTop = (Native.GetWindowLong(kv.Key, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
                bool backTop = (Native.GetWindowLong(kv.Value.Handle, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
                if (backTop && !gameTop) Native.SetWindowPos(kv.Value.Handle, new IntPtr(Native.HWND_NOTOPMOST), 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                if (fg == kv.Key || backTop != gameTop) kv.Value.KeepBehindGame();
            }

            // 後ろに回った登録ゲームの音を消す（前面と同じ exe なら消さない）
            int fgPid = fg != IntPtr.Zero ? Borderless.ProcessId(fg) : 0;
            if (fgPid > 0 && !pidPath.ContainsKey(fgPid)) pidPath[fgPid] = Borderless.ExePathOfPid(fgPid);
            string fgPath = PathOfPid(fgPid);
            // While one of this tool's own overlay windows has focus, nothing is muted.
            bool fgIsOurs = Control.FromHandle(fg) is Backdrop || Control.FromHandle(fg) is Scaler;
            // Wanted mute per process is ANDed over its windows, so a process with any window that
            // should stay audible (for example a mini window) is not muted. A process muted only
            // because of a background window is unmuted when it or another window of the same exe
            // comes to the front.
            var wantMute = new Dictionary<int, bool>();
            var muteEnabled = new HashSet<int>();
            foreach (var kv in exeOfWindow.ToList())
            {
                if (!Native.IsWindow(kv.Key)) continue;
                int pid = Borderless.ProcessId(kv.Key);
                if (pid <= 0) continue;
                Profile mp = ProfileOf(kv.Value);
                if (!pidPath.ContainsKey(pid)) pidPath[pid] = Borderless.ExePathOfPid(pid);
                string path = PathOfPid(pid);
                bool sameExe = path != null && string.Equals(path, fgPath, StringComparison.OrdinalIgnoreCase);
                bool mute = mp != null && mp.MuteInBackground && pid != fgPid && !sameExe && !fgIsOurs;
                if (mp != null && mp.MuteInBackground) muteEnabled.Add(pid);
                if (minis.Contains(kv.Key)) mute = false;
                bool prev;
                wantMute[pid] = wantMute.TryGetValue(pid, out prev) ? prev && mute : mute;
            }
            // A process seen for the first time and wanted audible gets an unmute only if muting
            // is enabled for it, to clear a mute left from before; otherwise only changes are
            // posted.
            foreach (var kv in wantMute)
            {
                bool muted;
                if (!mutedPids.TryGetValue(kv.Key, out muted) && !kv.Value)
                {
                    if (muteEnabled.Contains(kv.Key)) AudioMute.Post(kv.Key, false, PathOfPid(kv.Key));
                    mutedPids[kv.Key] = false;
                }
                else if (kv.Value != muted)
                {
                    AudioMute.Post(kv.Key, kv.Value, PathOfPid(kv.Key));
                    mutedPids[kv.Key] = kv.Value;
                }
            }
            // Processes that no longer have any tracked window are unmuted if needed and
            // forgotten, together with their cached path.
            foreach (int pid in mutedPids.Keys.ToList())
                if (!wantMute.ContainsKey(pid))
                {
                    if (mutedPids[pid]) AudioMute.Post(pid, false, PathOfPid(pid));
                    mutedPids.Remove(pid);
                    pidPath.Remove(pid);
                }
        }

        WinItem SelectedWindow() { return windows.SelectedItem as WinItem; }

        /// <summary>
        /// Recomputes which buttons are enabled, swaps the profile list with its empty-state label,
        /// and repaints the window list so badges update.
        /// </summary>
        void UpdateButtons()
        {
            if (removeBtn == null) return;   // 画面を作っている途中
            var w = SelectedWindow();
            bool applied = w != null && Borderless.IsApplied(w.Handle);
            applyBtn.Enabled = w != null && !applied;
            restoreBtn.Enabled = applied;
            addBtn.Enabled = w != null && w.Exe != "?" && !autoExes.ContainsKey(KeyOf(w));
            removeBtn.Enabled = profiles.SelectedItem != null;
            bool empty = profiles.Items.Count == 0;
            profiles.Visible = !empty;
            profilesEmpty.Visible = empty;
            windows.Invalidate();
        }

        /// <summary>
        /// Rebuilds the window list, keeping the selection by handle; this tool's own backdrop and
        /// scaler windows are skipped by title. Exe paths are remembered for icons and launching
        /// when none is known yet or the old one no longer exists.
        /// </summary>
        void RefreshWindows()
        {
            var selected = SelectedWindow();
            syncing = true;
            windows.BeginUpdate();
            windows.Items.Clear();
            foreach (WinItem w in Borderless.ListWindows())
            {
                if (w.Title == "PV Borderless Backdrop" || w.Title == "PV Borderless Scaler") continue;
                if (w.Path != null)
                {
                    string old;
                    if (!IconCache.PathOfExe.TryGetValue(w.Exe, out old) || !File.Exists(old)) IconCache.PathOfExe[w.Exe] = w.Path;
                }
                windows.Items.Add(w);
                if (selected != null && w.Handle == selected.Handle) windows.SelectedItem = w;
            }
            windows.EndUpdate();
            syncing = false;
            profiles.Invalidate();
            UpdateButtons();
        }

        /// <summary>
        /// Registers the selected window under its KeyOf key (the full path when neither path nor
        /// name is registered yet), saves, applies it at once and selects the new entry; an
        /// existing registration is only reapplied.
        /// </summary>
        void AddProfile()
        {
            var w = SelectedWindow();
            if (w == null || w.Exe == "?") return;
            string key = KeyOf(w);
            if (!autoExes.ContainsKey(key))
            {
                autoExes[key] = new Profile { Exe = key };
                profiles.Items.Add(key);
                SaveProfiles();
            }
            ApplyTo(w.Handle, key);
            profiles.SelectedItem = key;
            UpdateButtons();
        }

        /// <summary>
        /// Puts back every borderless window of the removed profile, except hung ones, then removes
        /// it and moves the selection to the same index or the new last row.
        /// </summary>
        void RemoveProfile()
        {
            string key = profiles.SelectedItem as string;
            if (key == null) return;
            foreach (var kv in exeOfWindow.ToList())
                if (string.Equals(kv.Value, key, StringComparison.OrdinalIgnoreCase) && Borderless.IsApplied(kv.Key) && !Native.IsHungAppWindow(kv.Key))
                    RestoreWindow(kv.Key);
            int index = profiles.SelectedIndex;
            autoExes.Remove(key);
            profiles.Items.Remove(key);
            settings.Visible = false;
            if (profiles.Items.Count > 0) profiles.SelectedIndex = Math.Min(index, profiles.Items.Count - 1);
            SaveProfiles();
            UpdateButtons();
        }

        /// <summary>
        /// A path key must still exist on disk; an exe-name key uses the remembered path for that
        /// exe, also only if the file exists. Anything else gives null.
        /// </summary>
        string PathOfSelectedProfile()
        {
            string key = profiles.SelectedItem as string;
            if (IsPathKey(key)) return File.Exists(key) ? key : null;
            string path;
            if (key == null || !IconCache.PathOfExe.TryGetValue(key, out path) || !File.Exists(path)) return null;
            return path;
        }

        /// <summary>
        /// Opens an Explorer window with the file selected; missing files are ignored and launch
        /// errors are swallowed.
        /// </summary>
        static void OpenFileLocation(string path)
        {
            if (path == null || !File.Exists(path)) return;
            try
            {
                using (Process.Start("explorer.exe", "/select,\"" + path + "\"")) { }
            }
            catch { }
        }

        // Esc 長押しでマウスを放す。ゲームの中をクリックし直すと閉じ込めに戻る
        void ReleaseMouse()
        {
            // Remembers the released window, drops the clip and shows the cursor; resetting
            // lastMove keeps the cursor visible for a full idle period; the click timer then
            // watches for the re-lock click.
            escReleased = Native.GetForegroundWindow();
            Borderless.Clip(IntPtr.Zero, null);
            clipping = false;
            lastMove = DateTime.Now;
            CursorHider.Show();
            buttonWasUp = false;
            clickTimer.Start();
        }

        /// <summary>
        /// Clears the release and stops the click polling; the next fast tick restores clip and
        /// cursor hiding.
        /// </summary>
        void EndRelease()
        {
            escReleased = IntPtr.Zero;
            clickTimer.Stop();
        }

        /// <summary>
        /// Polled every 30 ms during a release. The release ends if the window is gone; otherwise a
        /// press counts only after the button was seen up, and only inside the window's client
        /// area, and then the lock is restored at once through OnFastTick.
        /// </summary>
        void WatchRelockClick()
        {
            if (escReleased == IntPtr.Zero || !Native.IsWindow(escReleased)) { EndRelease(); return; }
            bool down = (Native.GetAsyncKeyState(1) & 0x8000) != 0;   // VK_LBUTTON
            if (!down) { buttonWasUp = true; return; }
            if (!buttonWasUp) return;
            buttonWasUp = false;
            if (!Borderless.ClientOnScreen(escReleased).Contains(Cursor.Position)) return;
            EndRelease();
            OnFastTick();
        }

        /// <summary>
        /// A game that is already running is restored and brought to the front instead of started
        /// again. Otherwise it is started through the shell from its own folder as working
        /// directory; the message when no file is found differs depending on whether a path was
        /// ever known.
        /// </summary>
        void LaunchSelectedProfile()
        {
            string key = profiles.SelectedItem as string;
            if (key == null) return;
            // もう動いていれば前に出すだけ
            foreach (var kv in exeOfWindow)
                if (string.Equals(kv.Value, key, StringComparison.OrdinalIgnoreCase) && Native.IsWindow(kv.Key))
                {
                    if (Native.IsIconic(kv.Key)) Native.ShowWindow(kv.Key, Native.SW_RESTORE);
                    Native.SetForegroundWindow(kv.Key);
                    return;
                }
            string path = PathOfSelectedProfile();
            if (path == null)
            {
                string known = null;
                if (IsPathKey(key)) known = key;
                else IconCache.PathOfExe.TryGetValue(key, out known);
                MessageBox.Show(this, known != null
                    ? "ゲームが見つかりません。移動またはアンインストールされたかもしれません。\n" + known + "\n\n新しい場所からゲームを一度起動すると、自動で登録を付け替えます。"
                    : "このゲームの場所がまだ分かりません。\n一度ゲームを起動すると覚えます。", Text);
                return;
            }
            try
            {
                var psi = new ProcessStartInfo(path);
                psi.WorkingDirectory = Path.GetDirectoryName(path);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "起動できませんでした。\n" + ex.Message, Text);
            }
        }

        // Windows キーを抑止する窓（小窓と手動で戻した窓は除く）
        IntPtr[] WinKeyBlockedWindows()
        {
            // Returns every registered window whose profile blocks the Windows key, skipping mini
            // and hand-restored windows; OnFastTick hands the array to the keyboard hook each
            // tick.
            List<IntPtr> list = new List<IntPtr>();
            foreach (KeyValuePair<IntPtr, string> kv in exeOfWindow)
            {
                Profile pr = ProfileOf(kv.Value);
                if (pr != null && pr.DisableWinKey && !minis.Contains(kv.Key)
                    && !IsManuallyWindowed(kv.Key, pr))
                    list.Add(kv.Key);
            }
            return list.ToArray();
        }

        // 枠を外す登録なのに手動で戻した窓は、ゲーム中向けの機能から外す
        bool IsManuallyWindowed(IntPtr h, Profile pr)
        {
            return pr != null && pr.Borderless && manualRestored.Contains(h);
        }

        /// <summary>
        /// Lays the mini-mode controls out left to right on one row at the given y, advancing x
        /// after each control, then loads the saved app settings into them.
        /// </summary>
        void BuildMiniSettings(Control parent, int y)
        {
            int x = Theme.Px(16);
            var l = new Label { Text = "小窓モード", AutoSize = true };
            subs.Add(l);
            parent.Controls.Add(l);
            l.Location = new Point(x, y + Theme.Px(5));
            x += Theme.Px(84);

            miniSizeBox.Items.AddRange(new object[] { "小さめ", "ふつう", "大きめ" });
            miniCornerBox.Items.AddRange(new object[] { "右下", "左下", "右上", "左上" });
            foreach (ComboBox c in new[] { miniSizeBox, miniCornerBox })
            {
                c.DropDownStyle = ComboBoxStyle.DropDownList;
                c.FlatStyle = FlatStyle.Flat;
                c.Width = Theme.Px(84);
                c.Location = new Point(x, y);
                c.SelectedIndexChanged += (s, e) => SaveAppSettings();
                parent.Controls.Add(c);
                x += c.Width + Theme.Px(8);
            }
            var ol = new Label { Text = "不透明度 %", AutoSize = true, Location = new Point(x + Theme.Px(4), y + Theme.Px(5)) };
            subs.Add(ol); parent.Controls.Add(ol);
            x += Theme.Px(84);
            miniOpacityBox.Minimum = 20; miniOpacityBox.Maximum = 100; miniOpacityBox.Increment = 10;
            miniOpacityBox.BorderStyle = BorderStyle.FixedSingle;
            miniOpacityBox.Width = Theme.Px(60);
            miniOpacityBox.Location = new Point(x, y);
            miniOpacityBox.ValueChanged += (s, e) => SaveAppSettings();
            parent.Controls.Add(miniOpacityBox);
            x += miniOpacityBox.Width + Theme.Px(16);
            miniClickSwitch.Location = new Point(x, y);
            miniClickSwitch.CheckedChanged += (s, e) => SaveAppSettings();
            parent.Controls.Add(miniClickSwitch);

            LoadAppSettings();
        }

        /// <summary>
        /// Reads key=value lines, splitting at the first '='; lines without one, or starting with
        /// it, are ignored and a repeated key keeps its last value. Missing or invalid values fall
        /// back to defaults: size 1, corner 0, opacity 100 (clamped 20–100), click-through off, Esc
        /// release and keep-awake on. A read error sets appSettingsUnread so the file is never
        /// overwritten.
        /// </summary>
        void LoadAppSettings()
        {
            loadingApp = true;
            var kv = new Dictionary<string, string>();
            try
            {
                if (File.Exists(appSettingsPath))
                    foreach (string line in File.ReadAllLines(appSettingsPath, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) kv[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { appSettingsUnread = true; }
            int v;
            string s;
            miniSizeBox.SelectedIndex = kv.TryGetValue("MiniSize", out s) && int.TryParse(s, out v) ? Math.Max(0, Math.Min(2, v)) : 1;
            miniCornerBox.SelectedIndex = kv.TryGetValue("MiniCorner", out s) && int.TryParse(s, out v) ? Math.Max(0, Math.Min(3, v)) : 0;
            miniOpacityBox.Value = kv.TryGetValue("MiniOpacity", out s) && int.TryParse(s, out v) ? Math.Max(20, Math.Min(100, v)) : 100;
            miniClickSwitch.Checked = kv.TryGetValue("MiniClickThrough", out s) && s == "1";
            escSwitch.Checked = !kv.TryGetValue("EscRelease", out s) || s == "1";
            sleepSwitch.Checked = !kv.TryGetValue("KeepAwake", out s) || s == "1";
            loadingApp = false;
        }

        /// <summary>
        /// Writes all six app settings on every change unless they are being loaded or the file
        /// could not be read, then rebuilds every mini window so a new size, corner or opacity
        /// shows at once.
        /// </summary>
        void SaveAppSettings()
        {
            if (loadingApp) return;
            try
            {
                if (!appSettingsUnread) File.WriteAllLines(appSettingsPath, new[]
                {
                    "MiniSize=" + miniSizeBox.SelectedIndex,
                    "MiniCorner=" + miniCornerBox.SelectedIndex,
                    "MiniOpacity=" + (int)miniOpacityBox.Value,
                    "MiniClickThrough=" + (miniClickSwitch.Checked ? "1" : "0"),
                    "EscRelease=" + (escSwitch.Checked ? "1" : "0"),
                    "KeepAwake=" + (sleepSwitch.Checked ? "1" : "0")
                }, Encoding.UTF8);
            }
            catch { }
            foreach (IntPtr h in minis.ToList()) MakeMini(h);
        }

        /// <summary>
        /// Shrinks a normal window; for a mini window restores it and, if its profile wants the
        /// frame removed, makes it borderless again.
        /// </summary>
        void ToggleMini(IntPtr h)
        {
            if (!minis.Contains(h)) { MakeMini(h); return; }

            if (!RestoreWindow(h)) return;
            string exe;
            Profile pr = exeOfWindow.TryGetValue(h, out exe) ? ProfileOf(exe) : null;
            if (pr != null && pr.Borderless) ApplyTo(h, exe);
        }

        /// <summary>
        /// Fits the window into a corner of its monitor's working area. Example with a 1280x720
        /// client on a 1920-wide working area at the middle size: aspect 0.5625, width 30% = 576,
        /// height 324. Corner indices are 0 bottom-right, 1 bottom-left, 2 top-right, 3 top-left,
        /// each with a Theme.Px(16) margin. Overlays are removed first, and the window is made
        /// topmost.
        /// </summary>
        void MakeMini(IntPtr h)
        {
            if (!Borderless.Responsive(h)) return;
            StopScaler(h);
            Backdrop bd;
            if (backdrops.TryGetValue(h, out bd)) { bd.Close(); backdrops.Remove(h); }

            Rectangle r = Borderless.ClientOnScreen(h);
            // A zero width, or a ratio at or below 0.2 or above 3, falls back to 16:9.
            float aspect = (r.Right - r.Left) > 0 ? (float)(r.Bottom - r.Top) / (r.Right - r.Left) : 9f / 16f;
            if (aspect <= 0.2f || aspect > 3f) aspect = 9f / 16f;

            Rectangle wa = Screen.FromHandle(h).WorkingArea;
            float[] ratios = { 0.20f, 0.30f, 0.40f };
            int w = (int)(wa.Width * ratios[Math.Max(0, miniSizeBox.SelectedIndex)]);
            int hh = (int)(w * aspect);
            int margin = Theme.Px(16);
            int corner = Math.Max(0, miniCornerBox.SelectedIndex);
            int x = (corner == 0 || corner == 2) ? wa.Right - w - margin : wa.Left + margin;
            int y = (corner == 0 || corner == 1) ? wa.Bottom - hh - margin : wa.Top + margin;
            if (!Borderless.Apply(h, new Rectangle(x, y, w, hh), true)) return;
            Borderless.SetVisibleArea(h, null);
            minis.Add(h);

            // The layered and click-through bits are cleared first so turning options off really
            // removes them. Alpha is opacity scaled to 0–255, e.g. 60% gives 153; with 100% and no
            // click-through the window stays non-layered.
            uint ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE) & ~(Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT);
            int op = (int)miniOpacityBox.Value;
            bool ct = miniClickSwitch.Checked;
            if (op < 100 || ct)
            {
                ex |= Native.WS_EX_LAYERED;
                if (ct) ex |= Native.WS_EX_TRANSPARENT;
                Native.SetWindowLong(h, Native.GWL_EXSTYLE, ex);
                Native.SetLayeredWindowAttributes(h, 0, (byte)(op * 255 / 100), Native.LWA_ALPHA);
            }
            else Native.SetWindowLong(h, Native.GWL_EXSTYLE, ex);

            OnFastTick();
        }

        /// <summary>
        /// Fills the settings panel from the selected profile, or hides it when none is selected.
        /// Monitor choices are: the window's own monitor (device ""), each connected screen, all
        /// screens in a row ("*") when there is more than one, and a saved device that is currently
        /// disconnected, so its selection is not lost.
        /// </summary>
        void LoadProfileSettings()
        {
            Profile pr = ProfileOf(profiles.SelectedItem as string);
            if (pr == null) { settings.Visible = false; return; }
            loadingSettings = true;

            monitorBox.Items.Clear();
            monitorBox.Items.Add(new MonitorChoice { Device = "", Label = "ゲームのウィンドウがあるモニター" });
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
                monitorBox.Items.Add(new MonitorChoice { Device = screens[i].DeviceName,
                    Label = "モニター " + screens[i].DeviceName.Replace(@"\\.\DISPLAY", "") + "（" + screens[i].Bounds.Width + "×" + screens[i].Bounds.Height
                            + (screens[i].Primary ? "・メイン" : "") + "）" });
            if (screens.Length > 1) monitorBox.Items.Add(new MonitorChoice { Device = "*", Label = "横に並んだモニターにまたがる" });
            if (pr.Monitor != "" && pr.Monitor != "*" && !screens.Any(x => x.DeviceName == pr.Monitor))
                monitorBox.Items.Add(new MonitorChoice { Device = pr.Monitor, Label = "モニター " + pr.Monitor.Replace(@"\\.\DISPLAY", "") + "（今はつながっていません）" });
            monitorBox.SelectedIndex = 0;
            for (int i = 1; i < monitorBox.Items.Count; i++)
                if (((MonitorChoice)monitorBox.Items[i]).Device == pr.Monitor) monitorBox.SelectedIndex = i;
            // The saved values are clamped to each control's range first, because NumericUpDown
            // throws when Value is set outside Minimum and Maximum.
            sizeBox.SelectedIndex = Math.Max(0, Math.Min(8, pr.SizeMode));
            wBox.Value = Clamp(wBox, pr.W); hBox.Value = Clamp(hBox, pr.H);
            xBox.Value = Clamp(xBox, pr.X); yBox.Value = Clamp(yBox, pr.Y);
            barsSwitch.Checked = pr.BlackBars;
            topSwitch.Checked = pr.Topmost;
            lockSwitch.Checked = pr.LockMouse;
            muteSwitch.Checked = pr.MuteInBackground;
            winKeySwitch.Checked = pr.DisableWinKey;
            cursorSwitch.Checked = pr.HideCursor;
            borderSwitch.Checked = pr.Borderless;
            posSwitch.Checked = pr.RememberPos;
            delaySwitch.Checked = pr.DelayApply;

            loadingSettings = false;
            settings.Visible = true;
            settings.AutoScrollPosition = Point.Empty;
            LayoutSettings();
        }

        /// <summary>
        /// Clamps v into the control's Minimum..Maximum range.
        /// </summary>
        static decimal Clamp(NumericUpDown n, int v) { return Math.Max(n.Minimum, Math.Min(n.Maximum, v)); }

        /// <summary>
        /// Copies every control into the selected profile. Turning the frame option off restores
        /// that profile's windows; turning it on tries to apply to them. The profile is then saved,
        /// and already-borderless windows are refitted at once, or deferred via pendingReapply when
        /// minimized or hidden, with their lock overrides cleared.
        /// </summary>
        void OnProfileSettingChanged()
        {
            if (loadingSettings) return;
            string exe = profiles.SelectedItem as string;
            Profile pr = ProfileOf(exe);
            if (pr == null) return;
            MonitorChoice mc = monitorBox.SelectedItem as MonitorChoice;
            pr.Monitor = mc != null ? mc.Device : "";
            pr.SizeMode = Math.Max(0, sizeBox.SelectedIndex);
            pr.W = (int)wBox.Value; pr.H = (int)hBox.Value; pr.X = (int)xBox.Value; pr.Y = (int)yBox.Value;
            pr.BlackBars = barsSwitch.Checked;
            pr.Topmost = topSwitch.Checked;
            pr.LockMouse = lockSwitch.Checked;
            pr.MuteInBackground = muteSwitch.Checked;
            pr.DisableWinKey = winKeySwitch.Checked;
            pr.HideCursor = cursorSwitch.Checked;
            bool wasBorderless = pr.Borderless;
            pr.Borderless = borderSwitch.Checked;
            pr.RememberPos = posSwitch.Checked;
            pr.DelayApply = delaySwitch.Checked;
            if (wasBorderless && !pr.Borderless)
                foreach (var kv in exeOfWindow.ToList())
                    if (string.Equals(kv.Value, exe, StringComparison.OrdinalIgnoreCase)) RestoreWindow(kv.Key);
            // 枠を外す設定にした窓は、その場で当てる
            if (!wasBorderless && pr.Borderless)
                foreach (var kv in exeOfWindow.ToList())
                    if (string.Equals(kv.Value, exe, StringComparison.OrdinalIgnoreCase) && Native.IsWindow(kv.Key) && !minis.Contains(kv.Key))
                        TryAutoApply(kv.Key, exe, pr);
            SaveProfiles();
            LayoutSettings();
            // 変えたプロファイルの窓はその場で反映する
            foreach (var kv in exeOfWindow.ToList())
                if (pr.Borderless && string.Equals(kv.Value, exe, StringComparison.OrdinalIgnoreCase)
                    && Borderless.IsApplied(kv.Key) && !minis.Contains(kv.Key))
                {
                    lockOverride.Remove(kv.Key);
                    if (Native.IsIconic(kv.Key) || !Native.IsWindowVisible(kv.Key)) pendingReapply.Add(kv.Key);
                    else ApplyTo(kv.Key, exe);
                }
            OnFastTick();
        }

        /// <summary>
        /// Parses one profile per line. Empty keys and repeats of an existing key are skipped, so
        /// the first line for a key wins; a parsed real path seeds the icon and launch cache. A
        /// read failure sets profilesUnread and leaves the list empty.
        /// </summary>
        void LoadProfiles()
        {
            if (!File.Exists(profilePath)) return;

            string[] lines;
            try { lines = File.ReadAllLines(profilePath, Encoding.UTF8); }
            catch { profilesUnread = true; return; }

            foreach (string line in lines)
            {
                string actualPath;
                Profile pr = Profile.Parse(line, out actualPath);
                if (pr.Exe.Length == 0 || autoExes.ContainsKey(pr.Exe)) continue;
                if (actualPath != null) IconCache.PathOfExe[pr.Exe] = actualPath;
                autoExes[pr.Exe] = pr;
                profiles.Items.Add(pr.Exe);
            }
        }

        /// <summary>
        /// Writes every profile with its real exe path. If the file could not be read at start it
        /// is never overwritten and the error path is taken; any error is shown to the user once
        /// per run.
        /// </summary>
        void SaveProfiles()
        {
            var lines = autoExes.Values.Select(delegate (Profile pr)
            {
                string actualPath;
                if (IsPathKey(pr.Exe)) actualPath = pr.Exe;
                else IconCache.PathOfExe.TryGetValue(pr.Exe, out actualPath);
                return pr.Serialize(actualPath);
            }).ToArray();

            try
            {
                if (profilesUnread) throw new IOException("起動時に読めなかった " + profilePath + " は上書きしません。");
                File.WriteAllLines(profilePath, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                if (saveErrorShown) return;
                saveErrorShown = true;
                BeginInvoke((Action)(() =>
                    MessageBox.Show("設定を保存できませんでした。\n" + ex.Message, Text)));
            }
        }

        /// <summary>
        /// Runs every 2 seconds. It first forgets closed windows in every per-window map, updates
        /// keep-awake, re-posts mutes and retries deferred reapplies; with any profile registered
        /// it then scans all windows, rekeys moved games, learns exe paths and either remembers
        /// positions or applies the borderless profile.
        /// </summary>
        void AutoApply()
        {
            // 閉じた窓の記録を片付ける
            foreach (IntPtr h in exeOfWindow.Keys.ToList())
                if (!Native.IsWindow(h))
                {
                    exeOfWindow.Remove(h);
                    lockOverride.Remove(h);
                    seenTicks.Remove(h);
                    sessionGamma.Remove(h);
                    originalClient.Remove(h);
                    firstSeen.Remove(h);
                    reapplyCount.Remove(h);
                    topState.Remove(h);
                }
            foreach (IntPtr h in minis.ToList())
                if (!Native.IsWindow(h)) minis.Remove(h);
            foreach (IntPtr h in sessionGamma.Keys.ToList())
                if (!Native.IsWindow(h)) sessionGamma.Remove(h);
            foreach (IntPtr h in lockOverride.Keys.ToList())
                if (!Native.IsWindow(h)) lockOverride.Remove(h);
            manualRestored.RemoveWhere(h => !Native.IsWindow(h));
            rekeyChecked.RemoveWhere(h => !Native.IsWindow(h));
            foreach (IntPtr h in topRetryAt.Keys.ToList())
                if (!Native.IsWindow(h)) topRetryAt.Remove(h);
            foreach (IntPtr h in topState.Keys.ToList())
                if (!Native.IsWindow(h)) topState.Remove(h);

            // Keep-awake is on only while the option is set and a registered game is in front and
            // not minimized.
            KeepAwake(sleepSwitch.Checked && GameInFront());

            if ((++autoTicks) % 5 == 0)   // 2 秒に一度なので 10 秒ごとにミュートを掛け直す
                foreach (var kv in mutedPids)
                    if (kv.Value) AudioMute.Post(kv.Key, true, PathOfPid(kv.Key));
            // Saved states of windows that no longer exist are dropped so ReapplyAll and Cleanup
            // do not act on dead handles.
            foreach (IntPtr h in Borderless.SavedStates.Keys.ToList())
                if (!Native.IsWindow(h)) Borderless.SavedStates.Remove(h);

            // A deferred window waits until it is visible, responsive and no exclusive full-screen
            // app is running; one that is closed or no longer borderless is simply dropped.
            foreach (IntPtr h in pendingReapply.ToList())
            {
                if (!Native.IsWindow(h) || !Borderless.IsApplied(h)) { pendingReapply.Remove(h); continue; }
                if (Native.IsIconic(h) || !Native.IsWindowVisible(h) || !Borderless.Responsive(h)) continue;
                if (Borderless.ExclusiveFullscreen()) continue;
                pendingReapply.Remove(h);
                string exe; exeOfWindow.TryGetValue(h, out exe);
                if (minis.Contains(h)) MakeMini(h); else ApplyTo(h, exe);
            }

            if (autoExes.Count == 0) return;

            bool changed = false;
            var all = Borderless.ListWindows();

            var mainOfPid = new Dictionary<int, IntPtr>();
            var keyMain = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

            // The largest window per process, by outer rectangle area, is the only one
            // TryAutoApply will make borderless.
            foreach (WinItem w in all)
            {
                int pid = Borderless.ProcessId(w.Handle);
                IntPtr m;
                if (!mainOfPid.TryGetValue(pid, out m) || Area(w.Handle) > Area(m)) mainOfPid[pid] = w.Handle;
            }
            // The largest window per profile key is the one whose position is remembered for
            // framed profiles.
            foreach (WinItem w in all)
            {
                string key = KeyOf(w);
                if (!autoExes.ContainsKey(key)) continue;
                IntPtr cur;
                if (!keyMain.TryGetValue(key, out cur) || Area(w.Handle) > Area(cur))
                    keyMain[key] = w.Handle;
            }

            foreach (WinItem w in all)
            {
                string key = KeyOf(w);
                // An unregistered window is tried once against registrations whose file has moved;
                // on success the loop continues with the new key.
                if (!autoExes.ContainsKey(key) && rekeyChecked.Add(w.Handle))
                {
                    string nk = Rekey(w);
                    if (nk != null) key = nk;
                }
                if (!autoExes.ContainsKey(key)) continue;
                exeOfWindow[w.Handle] = key;
                // For exe-name keys the running path is remembered when none is known or the old
                // one is gone, and posDirty makes sure it is saved.
                if (!IsPathKey(key) && w.Path != null)
                {
                    string old;
                    if (!IconCache.PathOfExe.TryGetValue(w.Exe, out old) || !File.Exists(old))
                    { IconCache.PathOfExe[w.Exe] = w.Path; posDirty = true; }
                }
                if (minis.Contains(w.Handle)) continue;

                Profile pr = autoExes[key];
                if (!pr.Borderless)
                {
                    // Framed profiles with position memory track only the largest window of that
                    // game, so dialogs and small helper windows do not overwrite the saved
                    // rectangle.
                    if (pr.RememberPos && keyMain.ContainsKey(key) && keyMain[key] == w.Handle) TrackPosition(w.Handle, pr);
                    continue;
                }
                IntPtr main; mainOfPid.TryGetValue(Borderless.ProcessId(w.Handle), out main);   // プロセスごとに一番大きい窓だけに当てる
                if (TryAutoApply(w.Handle, key, pr, main)) changed = true;
            }

            if (changed && Visible) UpdateButtons();
            if (posDirty) { posDirty = false; SaveProfiles(); }
        }

        /// <summary>
        /// Outer rectangle area of a window, computed as long so very large sizes cannot overflow
        /// int; 0 when the rectangle cannot be read.
        /// </summary>
        static long Area(IntPtr h)
        {
            Native.RECT r;
            if (!Native.GetWindowRect(h, out r)) return 0;
            return (long)(r.Right - r.Left) * (r.Bottom - r.Top);
        }

        // 登録したパスにもう無い exe が、同じ名前のフォルダの同じ名前の exe として動いていたら、
        // 候補が 1 つだけのときに限り、登録をそのパスへ付け替える
        string Rekey(WinItem w)
        {
            // Example: registered D:\Old\Game\game.exe is missing while E:\New\Game\game.exe runs;
            // same file name, same folder name "Game", and drive D exists, so with that single
            // candidate the profile moves to the new path. Keys on a drive that is currently
            // absent are skipped, since the file may still be there.
            if (w.Path == null) return null;
            string folder = Path.GetFileName(Path.GetDirectoryName(w.Path) ?? "");

            var found = new List<string>();
            foreach (string k in autoExes.Keys.ToList())
            {
                try
                {
                    if (!IsPathKey(k) || !string.Equals(Path.GetFileName(k), w.Exe, StringComparison.OrdinalIgnoreCase)) continue;
                    string root = Path.GetPathRoot(k);
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;     // そのドライブはいま無い
                    if (File.Exists(k)) continue;                                             // 正しく残っている
                    if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(k) ?? ""), folder, StringComparison.OrdinalIgnoreCase)) continue;
                    found.Add(k);
                }
                catch { }
            }
            if (found.Count != 1) return null;
            string oldKey = found[0];

            // The profile object is kept; only its key changes, in autoExes, the list row and
            // every window mapped to the old key, and the change is saved at once.
            Profile pr = autoExes[oldKey];
            autoExes.Remove(oldKey);
            pr.Exe = w.Path;
            autoExes[w.Path] = pr;

            int i = profiles.Items.IndexOf(oldKey);
            if (i >= 0) profiles.Items[i] = w.Path;

            foreach (var kv in exeOfWindow.ToList())
                if (string.Equals(kv.Value, oldKey, StringComparison.OrdinalIgnoreCase)) exeOfWindow[kv.Key] = w.Path;

            SaveProfiles();
            return w.Path;
        }

        // 初期化の遅いエンジン（Unreal・GameMaker）は少し待ってから当てる
        static bool NeedsDelay(IntPtr h)
        {
            // Matches window class names, the first case-insensitively, the second exactly.
            string cls = Borderless.ClassName(h);
            return cls.IndexOf("unreal", StringComparison.OrdinalIgnoreCase) >= 0
                   || cls.IndexOf("YYGameMakerYY", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns true only when the window was newly made borderless or reapplied. Hand-restored,
        /// denied, minimized, dialog and still-frameless windows are skipped; new windows may wait
        /// 5 seconds; a new window is handled only if it is its process's largest; a window whose
        /// frame came back is refitted at most three times.
        /// </summary>
        bool TryAutoApply(IntPtr h, string exe, Profile pr, IntPtr mainOfPid = default(IntPtr))
        {
            // 手動で戻した窓・権限で断られた窓には当てない
            if (manualRestored.Contains(h) || Borderless.Denied.Contains(h)) return false;
            if (Native.IsIconic(h)) return false;
            bool applied = Borderless.IsApplied(h);
            // 枠が外れたままなら済んでいる
            if (applied && !Borderless.HasFrame(h)) { reapplyCount.Remove(h); return false; }

            // ダイアログには当てない
            if (Borderless.ClassName(h) == "#32770") return false;

            DateTime t0;
            // The first sighting time is kept per handle, so the 5-second wait is counted from
            // when the window first showed up, not from the latest attempt.
            if (!firstSeen.TryGetValue(h, out t0)) { t0 = DateTime.Now; firstSeen[h] = t0; }
            if ((pr.DelayApply || NeedsDelay(h)) && (DateTime.Now - t0).TotalSeconds < 5) return false;

            if (Borderless.ExclusiveFullscreen()) return false;

            if (!applied)
            {
                // Without a precomputed main window the biggest window of the same process is
                // looked up; any other window of that process is left alone.
                IntPtr target = mainOfPid != IntPtr.Zero ? mainOfPid : Borderless.BiggestWindowOf(Borderless.ProcessId(h));
                if (target != h) return false;
                ApplyTo(h, exe, false);
                return Borderless.IsApplied(h);
            }

            // ゲームが枠を戻したら当て直す。戻し合いが続かないよう 3 回までにする
            int count;
            reapplyCount.TryGetValue(h, out count);
            if (count >= 3) return false;
            reapplyCount[h] = count + 1;
            // Before a reapply the current client size replaces the recorded one, since the game
            // may have changed its own resolution.
            Size cl = Borderless.ClientOnScreen(h).Size;
            if (cl.Width > 0 && cl.Height > 0) originalClient[h] = cl;
            ApplyTo(h, exe, false);
            return true;
        }

        // 枠を外さない登録では、出てすぐは覚えた位置へ置き、その後は動かした位置を覚える
        void TrackPosition(IntPtr h, Profile pr)
        {
            // n counts the placements already done; while below 2, a saved rectangle that overlaps
            // some working area is applied; after that, moves and resizes by the user are copied
            // into the profile. Minimized, maximized and borderless windows are not tracked.
            int n; seenTicks.TryGetValue(h, out n);

            if (Native.IsIconic(h) || Native.IsZoomed(h) || Borderless.IsApplied(h)) return;
            Native.RECT r; if (!Native.GetWindowRect(h, out r)) return;

            if (n < 2)   // 出てすぐの数回は覚えた位置へ置く
            {
                if (!Borderless.Responsive(h)) return;
                if (pr.PosW > 0 && pr.PosH > 0 && OnSomeScreen(pr)) Native.SetWindowPos(h, IntPtr.Zero, pr.PosX, pr.PosY, pr.PosW, pr.PosH, Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOOWNERZORDER);
                seenTicks[h] = n + 1;
                return;
            }

            int w = r.Right - r.Left, ht = r.Bottom - r.Top;
            if (w <= 0 || ht <= 0) return;

            // Only a real change marks the profiles for saving, so an unmoved window causes no
            // writes.
            if (pr.PosX != r.Left || pr.PosY != r.Top || pr.PosW != w || pr.PosH != ht)
            {
                pr.PosX = r.Left; pr.PosY = r.Top; pr.PosW = w; pr.PosH = ht;
                posDirty = true;
            }
        }

        /// <summary>
        /// A saved rectangle counts as usable when it overlaps the working area of at least one
        /// current monitor, so a window is never placed on a disconnected screen.
        /// </summary>
        static bool OnSomeScreen(Profile pr)
        {
            Rectangle b = new Rectangle(pr.PosX, pr.PosY, pr.PosW, pr.PosH);
            return Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(b));
        }

        /// <summary>
        /// True when the foreground window is mapped to a registered profile and is not minimized.
        /// </summary>
        bool GameInFront()
        {
            IntPtr fg = Native.GetForegroundWindow();
            string exe;
            return fg != IntPtr.Zero && exeOfWindow.TryGetValue(fg, out exe) && ProfileOf(exe) != null && !Native.IsIconic(fg);
        }

        /// <summary>
        /// Counts mapped windows that still exist and whose key is still registered.
        /// </summary>
        int RunningGames()
        {
            return exeOfWindow.Where(kv => ProfileOf(kv.Value) != null && Native.IsWindow(kv.Key)).Count();
        }

        /// <summary>
        /// ES_CONTINUOUS alone clears an earlier display and system request; the call is skipped
        /// when the state has not changed.
        /// </summary>
        void KeepAwake(bool on)
        {
            if (on == keepingAwake) return;
            Native.SetThreadExecutionState(on ? Native.ES_CONTINUOUS | Native.ES_DISPLAY_REQUIRED | Native.ES_SYSTEM_REQUIRED
                                              : Native.ES_CONTINUOUS);
            keepingAwake = on;
        }

        // 登録したゲームの明るさはプロファイルに、ほかの窓はこのセッションの間だけ覚える
        float GammaOf(IntPtr h)
        {
            string exe; Profile pr = exeOfWindow.TryGetValue(h, out exe) ? ProfileOf(exe) : null;
            if (pr != null) return pr.Gamma;
            float g; return sessionGamma.TryGetValue(h, out g) ? g : 1f;
        }

        // delta が 0 なら元の明るさに戻す
        void AdjustGamma(IntPtr h, float delta)
        {
            // Steps by 0.1, rounds to two decimals and clamps to 0.5–2.5; e.g. 2.45 + 0.1 gives
            // 2.5. Registered games keep the value in their saved profile, others only for this
            // session; the fast tick then applies it to the screens.
            float next = delta == 0f ? 1f : Math.Max(0.5f, Math.Min(2.5f, (float)Math.Round(GammaOf(h) + delta, 2)));
            string exe; Profile pr = exeOfWindow.TryGetValue(h, out exe) ? ProfileOf(exe) : null;
            if (pr != null) { pr.Gamma = next; SaveProfiles(); }
            else sessionGamma[h] = next;
            OnFastTick();
        }

        /// <summary>
        /// One entry of the monitor drop-down: Device is a screen device name, "" for the window's
        /// own monitor or "*" for all monitors in a row; ToString gives the text the combo box
        /// displays.
        /// </summary>
        class MonitorChoice
        {
            public string Device;
            public string Label;
            public override string ToString() { return Label; }
        }
    }
}
