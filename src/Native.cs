using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PvBorderless
{
    // The Windows API as the rest of the program calls it: user32, gdi32, kernel32, dwmapi, uxtheme,
    // shell32 and ole32, with the types the call sites use.
    public static class Native
    {
        /// <summary>
        /// These are negative offsets into the window's data for GetWindowLong and SetWindowLong.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const uint WS_BORDER = 0x00800000, WS_DLGFRAME = 0x00400000, WS_CAPTION = 0x00C00000,
                          WS_THICKFRAME = 0x00040000, WS_MAXIMIZEBOX = 0x00010000;
        /// <summary>
        /// 0x80000 | 0x20 | 0x8 gives 0x00080028, the extended style the tests expect on a layered,
        /// click-through, topmost mini window.
        /// </summary>
        public const uint WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
                          WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
                          SWP_FRAMECHANGED = 0x20, SWP_NOOWNERZORDER = 0x200, SWP_NOSENDCHANGING = 0x400;
        /// <summary>
        /// These are passed as the insert-after handle of SetWindowPos. HWND_BROADCAST sends a
        /// posted message to every top-level window.
        /// </summary>
        public const int HWND_TOPMOST = -1, HWND_NOTOPMOST = -2, HWND_BROADCAST = 0xFFFF;
        public const int SW_HIDE = 0, SW_RESTORE = 9;
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        public const uint GW_OWNER = 4;
        /// <summary>
        /// Both are read or written as 4-byte ints through DwmGetWindowAttribute and
        /// DwmSetWindowAttribute.
        /// </summary>
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CLOAKED = 14;
        public const uint LWA_ALPHA = 0x2;
        /// <summary>
        /// CreateMutex returns a handle even when the name already exists; only the last error,
        /// 183, shows that another process made it.
        /// </summary>
        public const int ERROR_ACCESS_DENIED = 5, ERROR_ALREADY_EXISTS = 183;
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        public const uint WM_NULL = 0;
        public const int WM_QUIT = 0x12, WM_ENDSESSION = 0x16, WM_HOTKEY = 0x312,
                         WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        /// <summary>
        /// A low-level keyboard hook runs on the thread that installed it, so that thread has to
        /// keep pumping messages.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13;
        public const int VK_ESCAPE = 0x1B, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
        /// <summary>
        /// MOD_NOREPEAT stops a held key from sending WM_HOTKEY again. 0x4000 | 0x2 | 0x1 = 0x4003
        /// is Ctrl+Alt.
        /// </summary>
        public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
        public const uint MSGFLT_ALLOW = 1;
        /// <summary>
        /// ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED = 0x80000003 keeps the machine
        /// and display awake. ES_CONTINUOUS alone (0x80000000) clears that again.
        /// </summary>
        public const uint ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2, ES_CONTINUOUS = 0x80000000;
        /// <summary>
        /// The mouse speed runs from 1 to 20. The tests expect 10 after it is put back.
        /// </summary>
        public const uint SPI_GETMOUSESPEED = 0x70, SPI_SETMOUSESPEED = 0x71;
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>
        /// cbSize has to be set to the struct's size before GetMonitorInfo, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

        /// <summary>
        /// length has to be set to the struct's size before GetWindowPlacement or
        /// SetWindowPlacement.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public POINT ptMinPosition, ptMaxPosition;
            public RECT rcNormal;
        }

        /// <summary>
        /// The handle and parameter fields are IntPtr so the layout follows the process's pointer
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

        /// <summary>
        /// A delegate passed to native code has to stay referenced for as long as the native side
        /// may call it, or the garbage collector can take it.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        public delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

        // — windows
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsHungAppWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
        /// <summary>
        /// This reads the title without sending a message to the window, so a hung window cannot
        /// block the caller.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int InternalGetWindowText(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint GetWindowLong(IntPtr h, int index);
        /// <summary>
        /// A zero return is only a failure when the last error is nonzero, hence SetLastError. The
        /// previous value itself may be zero.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern uint SetWindowLong(IntPtr h, int index, uint value);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT rc);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT rc);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT pt);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT wp);
        [DllImport("user32.dll")] public static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT wp);
        [DllImport("user32.dll")] public static extern IntPtr GetMenu(IntPtr h);
        [DllImport("user32.dll")] public static extern bool SetMenu(IntPtr h, IntPtr menu);
        [DllImport("user32.dll")] public static extern bool GetLayeredWindowAttributes(IntPtr h, out uint key, out byte alpha, out uint flags);
        [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr h, IntPtr rgn, bool redraw);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr h, uint affinity);
        /// <summary>
        /// The timeout is in ms. A hung target makes the call return after it instead of blocking
        /// the caller.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostMessage(IntPtr h, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int RegisterWindowMessage(string name);
        /// <summary>
        /// With MSGFLT_ALLOW, the given message can reach this window from processes that user32's
        /// message filtering would otherwise stop.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool ChangeWindowMessageFilterEx(IntPtr h, int msg, uint action, IntPtr info);
        /// <summary>
        /// Once this is called, window and monitor coordinates are physical pixels rather than
        /// scaled ones.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();

        // — monitors
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromRect(ref RECT rc, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);

        // — mouse, keyboard, hot keys
        [DllImport("user32.dll")] public static extern bool ClipCursor(IntPtr rect);
        [DllImport("user32.dll")] public static extern bool ClipCursor(ref RECT rect);
        /// <summary>
        /// The high bit of the result is set while the key is down at the time of the call.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// Two overloads: a getter writes through the ref int, while SPI_SETMOUSESPEED takes the
        /// new speed itself in the pointer argument.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint flags);
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, IntPtr value, uint flags);
        /// <summary>
        /// A low-level hook takes a module handle and thread id 0, which makes it global.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SetWindowsHookEx(int id, LowLevelProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        // — the hook thread's message queue
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetMessage(out MSG msg, IntPtr h, uint min, uint max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PeekMessage(out MSG msg, IntPtr h, uint min, uint max, uint remove);
        /// <summary>
        /// Posting WM_QUIT here makes that thread's GetMessage return 0, which ends its loop.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostThreadMessage(uint threadId, int msg, IntPtr wParam, IntPtr lParam);

        // — gdi32
        [DllImport("gdi32.dll")] public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);

        // — kernel32
        [DllImport("kernel32.dll")] public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        /// <summary>
        /// size goes in as the buffer's capacity in characters and comes back as the length
        /// written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder sb, ref int size);
        [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")] public static extern uint SetThreadExecutionState(uint flags);
        /// <summary>
        /// SetLastError is required so ERROR_ALREADY_EXISTS can be read after the call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern IntPtr CreateMutex(IntPtr attributes, bool owner, string name);

        // — dwmapi, uxtheme, shell32, ole32
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] public static extern int SetWindowTheme(IntPtr h, string app, string idList);
        [DllImport("shell32.dll")] public static extern int SHQueryUserNotificationState(out int state);
        [DllImport("ole32.dll")]
        public static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object obj);
    }
}
