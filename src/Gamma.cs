using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PvBorderless
{
    // Per-monitor gamma/brightness via each display adapter's gamma ramp. Originals are recorded the first
    // time we touch a device and written back on restore; a snapshot survives PvBorderless being killed
    // mid-dim, rewritten on every change and replayed at startup.
    public static class Gamma
    {
        private static readonly Dictionary<string, ushort[]> original = new Dictionary<string, ushort[]>();
        private static readonly Dictionary<string, float> current = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> retryAt = new Dictionary<string, int>();
        private static string savedSet = "";

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool GetDeviceGammaRamp(IntPtr dc, ushort[] ramp);
        [DllImport("gdi32.dll")] private static extern bool SetDeviceGammaRamp(IntPtr dc, ushort[] ramp);

        // g > 1 brightens, g < 1 darkens. The ramp is a mapping, not an offset, so pure white stays white.
        public static void Set(string device, float g)
        {
            // A device never touched counts as gamma 1, so Set(d, 1) on an untouched monitor does
            // nothing.
            if (!current.TryGetValue(device, out float prev)) prev = 1;
            // NaN marks a failed restore; NaN never compares equal, so such a device is always
            // retried.
            if (!float.IsNaN(prev) && Math.Abs(prev - g) < 0.001f) return;                 // already applied
            // After a failed restore, retries wait 2000 ms; the subtraction keeps working across a
            // TickCount wrap.
            if (float.IsNaN(prev) && retryAt.TryGetValue(device, out int wait) && Environment.TickCount - wait < 0) return;

            IntPtr dc = CreateDC(null, device, null, IntPtr.Zero);
            if (dc == IntPtr.Zero) return;
            try
            {
                if (!original.ContainsKey(device))
                {
                    var ramp = new ushort[768];
                    // The first ramp read becomes the original; if the read fails, gamma 1 later
                    // falls back to a computed identity ramp.
                    if (GetDeviceGammaRamp(dc, ramp)) original[device] = ramp;
                }
                ushort[] r;
                if (Math.Abs(g - 1f) < 0.001f && original.ContainsKey(device)) r = original[device];
                else
                {
                    r = new ushort[768];
                    for (int i = 0; i < 256; i++)
                    {
                        // Each entry is (i/255)^(1/g) scaled to 16 bits; for g = 2, i = 64 gives
                        // about 0.502 × 65535 ≈ 32896, while i = 0 and 255 stay at 0 and 65535.
                        double v = Math.Pow(i / 255.0, 1.0 / g) * 65535.0;
                        r[i] = r[256 + i] = r[512 + i] = (ushort)Math.Max(0, Math.Min(65535, v));
                    }
                }
                bool ok = SetDeviceGammaRamp(dc, r);
                if (Math.Abs(g - 1f) < 0.001f)
                {
                    // Only a successful restore drops the device, so AnyActive stays true until
                    // the monitor really is back.
                    if (ok) { original.Remove(device); current.Remove(device); }
                    else { current[device] = float.NaN; retryAt[device] = Environment.TickCount + 2000; }
                }
                else current[device] = g;
                SaveOriginals();
            }
            finally { DeleteDC(dc); }
        }

        // put each monitor back exactly as it was
        public static void RestoreAll()
        {
            // A copy of the keys is taken because Set removes entries while the loop runs.
            foreach (var k in current.Keys.ToList()) Set(k, 1f);
        }

        // ---- crash recovery ----
        private static string CrashFile => Paths.Of("gamma-restore.txt");

        // True while any monitor's gamma is modified.
        public static bool AnyActive => current.Count > 0;

        // Snapshot only the devices actually modified right now — writing back an unchanged ramp would
        // overwrite genuinely changed colour data if the snapshot is stale (e.g. after a driver install).
        private static void SaveOriginals()
        {
            try
            {
                // Only devices both recorded and still modified are written; NaN entries count as
                // modified.
                var now = original.Where(kv => current.ContainsKey(kv.Key)).ToList();
                string set = string.Join("|", now.Select(kv => kv.Key).OrderBy(k => k).ToArray());
                // The file is rewritten only when the set of modified devices changes, not on
                // every brightness step.
                if (set == savedSet) return;
                savedSet = set;
                if (now.Count == 0) { if (File.Exists(CrashFile)) File.Delete(CrashFile); return; }
                File.WriteAllLines(CrashFile, now.Select(kv =>
                {
                    var b = new byte[kv.Value.Length * 2];
                    Buffer.BlockCopy(kv.Value, 0, b, 0, b.Length);
                    return kv.Key + "\t" + Convert.ToBase64String(b);
                }).ToArray());
            }
            catch { }
        }

        public static void RecoverAtStartup()
        {
            try
            {
                if (!File.Exists(CrashFile)) return;
                foreach (var line in File.ReadAllLines(CrashFile))
                {
                    var p = line.Split('\t'); if (p.Length != 2) continue;
                    // Each line is a device name, a tab, then the base64 of the raw ramp bytes,
                    // two bytes per entry.
                    var b = Convert.FromBase64String(p[1]); var ramp = new ushort[b.Length / 2];
                    Buffer.BlockCopy(b, 0, ramp, 0, b.Length);
                    IntPtr dc = CreateDC(null, p[0], null, IntPtr.Zero);
                    if (dc != IntPtr.Zero) { try { SetDeviceGammaRamp(dc, ramp); } finally { DeleteDC(dc); } }
                }
                // The file is deleted after replaying it, so a second start does not apply the old
                // ramps again.
                File.Delete(CrashFile);
            }
            catch { }
        }

        // Release without restoring — doesn't fight anyone who changed gamma externally
        public static void Forget()
        {
            // Devices are dropped with their originals and snapshot, so neither RestoreAll nor the
            // next start writes a stale ramp back; a later Set records a new original.
            original.Clear(); current.Clear(); SaveOriginals();
        }
    }
}
