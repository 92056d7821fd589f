using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace PvBorderless
{
    // Blocks the Windows key while a borderless (or "ignored") window is focused. We install
    // WH_KEYBOARD_LL on a private thread with its own message loop: low-level hooks run in the
    // installing thread, so a UI-thread hook would stall typing everywhere whenever the app hitches.
    // Win key presses while a whitelisted window is focused are simply eaten — no fake key-up injection.
    public class KeyboardHook
    {
        private const int WM_KHSET = 0x8001;
        private const int WM_KHCLEAR = 0x8002;

        /// <summary>
        /// Replaced as a whole array rather than edited in place, so the hook thread always reads a
        /// complete list.
        /// </summary>
        public volatile IntPtr[] BlockedWindows = new IntPtr[0];
        public Action EscHeld;                 // raised (on the hook thread) when Esc is held a second
        private readonly Dictionary<int, int> winLast = new Dictionary<int, int>();
        private IntPtr hook = IntPtr.Zero;
        private readonly Dictionary<int, int> winState = new Dictionary<int, int>();
        private bool escDown;                 // tracking a physical Esc hold
        private bool escFired;                // …and already fired the toggle
        private int escStart;
        private int escLast;                  // auto-repeat watchdog for missing key-ups
        private Native.LowLevelProc proc;     // kept alive: the hook keeps a pointer to it
        private Thread thread;
        private volatile uint threadId;

        public void Install()
        {
            if (thread != null) return;
            thread = new Thread(() =>
            {
                proc = Callback;
                // PeekMessage forces the message queue to exist before threadId is published, so a
                // PostThreadMessage from Refresh or Uninstall cannot be lost.
                Native.PeekMessage(out _, IntPtr.Zero, 0, 0, 0);   // create the thread's queue first
                threadId = Native.GetCurrentThreadId();

                while (Native.GetMessage(out var m, IntPtr.Zero, 0, 0) > 0)
                {
                    if (m.message == WM_KHSET || m.message == WM_KHCLEAR)
                    {
                        // Any existing hook is always removed first, so repeated set messages
                        // never stack two hooks.
                        if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
                        hook = m.message == WM_KHSET
                            ? Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0)
                            : IntPtr.Zero;
                        winState.Clear();   // don't cling to a half-seen Win key across the install boundary
                        escDown = false;
                    }
                }
                if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }) { IsBackground = true, Name = "KeyboardHook" };
            thread.Start();
        }

        public void Uninstall()
        {
            if (thread == null) return;
            // Waits up to about 500 ms for the thread to publish its id; if it never does, the
            // quit message is posted to id 0 and the join simply times out.
            for (int i = 0; i < 50 && threadId == 0; i++) Thread.Sleep(10);
            Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            thread.Join(500);
            thread = null;
            threadId = 0;
        }

        // Flip the hook with zero latency (the message distinguishes install/remove).
        public void Refresh(bool on)
        {
            if (threadId != 0) Native.PostThreadMessage(threadId, on ? WM_KHSET : WM_KHCLEAR, IntPtr.Zero, IntPtr.Zero);
        }

        // Decide per Win key-down (cached per key-up): only the whitelisted windows block it. Everything
        // else gets the Win keystroke passed through untouched.
        private bool ShouldBlockWinKey()
        {
            IntPtr fg = Native.GetForegroundWindow();
            return fg != IntPtr.Zero && Array.IndexOf(BlockedWindows, fg) >= 0;
        }

        private IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                int vk = Marshal.ReadInt32(lParam);

                // Esc, held a second → toggle. We act on key-down timing rather than waiting for the
                // key-up, which may never arrive; a long gap between key-downs counts as a fresh press.
                if (vk == Native.VK_ESCAPE && EscHeld != null)
                {
                    int msg = wParam.ToInt32();
                    if (msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN)
                    {
                        int now = Environment.TickCount;
                        // Esc timing uses Environment.TickCount differences, which stay correct
                        // across its wrap because the subtraction is done in int arithmetic.
                        if (escDown && now - escLast > 1500) escDown = false;   // stale state if a key-up was lost
                        escLast = now;
                        if (!escDown) { escDown = true; escStart = now; escFired = false; }
                        else if (!escFired && now - escStart >= 1000) { escFired = true; try { EscHeld(); } catch { } }
                    }
                    else escDown = false;
                }
                if (vk == Native.VK_LWIN || vk == Native.VK_RWIN)
                {
                    int msg = wParam.ToInt32();
                    bool down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
                    bool up = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
                    winState.TryGetValue(vk, out int state);
                    // forget a blocked press whose matching key-up we somehow never saw
                    int now = Environment.TickCount;
                    // A press whose last event was more than 1500 ms ago is treated as fresh, so a
                    // lost key-up cannot leave the key blocked or passed through for good.
                    if (state != 0 && winLast.TryGetValue(vk, out int prev) && now - prev > 1500) state = 0;
                    winLast[vk] = now;

                    if (down)
                    {
                        // State 0 means no press in progress, 1 means pass this press through, 2
                        // means block it; the choice is made once on the first key-down so
                        // auto-repeats and the release follow it even if focus changes mid-press.
                        if (state == 0) { state = ShouldBlockWinKey() ? 2 : 1; winState[vk] = state; }
                        if (state == 2) return (IntPtr)1;   // blocked: start menu / tray overflow stay shut
                    }
                    else if (up)
                    {
                        winState[vk] = 0;
                        // The release of a blocked press is eaten too, so the shell never sees an
                        // unmatched Win key-up.
                        if (state == 2) return (IntPtr)1;   // swallow the matching release
                    }
                }
            }
            // Passing the hook handle is harmless even when it is zero after a clear; the call
            // still forwards to the next hook.
            return Native.CallNextHookEx(hook, code, wParam, lParam);
        }
    }
}
