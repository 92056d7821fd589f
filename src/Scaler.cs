using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PvBorderless
{
    // The pixel-sharp size modes (7 and 8): a topmost surface over the game's area that clicks pass
    // through. While shown it keeps taking the game's client area from the screen and draws it
    // enlarged and centred on black. The surface itself is left out of capture, so it never takes
    // its own picture.
    public class Scaler : Form
    {
        /// <summary>
        /// Shared by every scaler's smooth step: edge pixels repeat past the image's border, so the
        /// outermost rows and columns keep full strength instead of fading into the black.
        /// </summary>
        private static ImageAttributes edges;

        private readonly IntPtr game;
        private readonly Rectangle area;
        private readonly Timer timer = new Timer { Interval = 16 };
        private Bitmap frame;   // the game's client area as taken from the screen
        private Bitmap step;    // mode 1: the frame enlarged by a whole factor

        /// <summary>0 whole-number factor, 1 sharp bilinear. Takes effect from the next frame.</summary>
        public int Mode { get; set; }
        public bool Showing { get; private set; }
        /// <summary>The factor the game is drawn at, never below 1.</summary>
        public float CurrentScale { get; private set; }

        public static void Init()
        {
            edges = new ImageAttributes();
            edges.SetWrapMode(WrapMode.TileFlipXY);
        }

        public Scaler(IntPtr game, Rectangle area, int mode)
        {
            this.game = game;
            this.area = area;
            Mode = mode;
            Text = "PV Borderless Scaler";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Bounds = area;
            DoubleBuffered = true;
            CurrentScale = ScaleFor(Borderless.ClientOnScreen(game).Size);
            timer.Tick += NextFrame;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Layered and transparent together let clicks fall through to the windows below.
                cp.ExStyle |= (int)(Native.WS_EX_TOPMOST | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED
                                  | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
                return cp;
            }
        }

        /// <summary>
        /// False where this Windows cannot leave a window out of screen capture (before Windows 10
        /// 2004): the surface would then capture itself.
        /// </summary>
        public bool Start()
        {
            if (!Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE)) return false;
            // A layered window shows nothing until its attributes are set.
            Native.SetLayeredWindowAttributes(Handle, 0, 255, Native.LWA_ALPHA);
            timer.Start();
            return true;
        }

        // 250 ms ごとに同じ値で呼ばれるので、変わったときだけ
        public void SetShowing(bool show)
        {
            if (show == Showing) return;
            Showing = show;
            if (!show) { Hide(); return; }
            // A fresh frame is taken before the surface covers the screen, so the last one
            // (from when the game was last in front) never flashes up.
            NextFrame(null, EventArgs.Empty);
            Show();
            // Back to the top of the topmost band, over anything raised while it was hidden.
            Native.SetWindowPos(Handle, new IntPtr(Native.HWND_TOPMOST), 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        public void StopRendering() { timer.Stop(); }

        // Creating the window may move or resize it, so the first show puts it back on the area.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Bounds = area;
        }

        // Mode 0: the largest whole factor that fits; mode 1: the largest factor that fits.
        float ScaleFor(Size client)
        {
            if (client.Width <= 0 || client.Height <= 0) return 1f;
            float fit = Math.Min((float)area.Width / client.Width, (float)area.Height / client.Height);
            return Math.Max(1f, Mode == 0 ? (float)Math.Floor(fit) : fit);
        }

        void NextFrame(object sender, EventArgs e)
        {
            if (!Showing) return;
            Rectangle src = Borderless.ClientOnScreen(game);
            if (src.Width <= 0 || src.Height <= 0) return;
            if (frame == null || frame.Size != src.Size)
            {
                frame?.Dispose();
                frame = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppRgb);
            }
            try
            {
                using (Graphics g = Graphics.FromImage(frame)) g.CopyFromScreen(src.Location, Point.Empty, src.Size);
            }
            catch (Win32Exception) { return; }   // 画面ロック中や UAC の確認中は取れない
            CurrentScale = ScaleFor(src.Size);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.Black);
            if (frame == null) return;
            float scale = CurrentScale;
            var size = new Size((int)Math.Round(frame.Width * scale), (int)Math.Round(frame.Height * scale));
            var dest = new Rectangle((ClientSize.Width - size.Width) / 2, (ClientSize.Height - size.Height) / 2, size.Width, size.Height);
            // Half-pixel offset keeps nearest neighbour from cutting the first row and column short.
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            int whole = (int)scale;
            if (Mode == 0 || whole == scale)
            {
                g.DrawImage(frame, dest);
                return;
            }
            // Sharp bilinear: pixels are first repeated by the whole factor, so the smooth step
            // only blends the seams of the remaining fraction.
            var stepSize = new Size(frame.Width * whole, frame.Height * whole);
            if (step == null || step.Size != stepSize)
            {
                step?.Dispose();
                step = new Bitmap(stepSize.Width, stepSize.Height, PixelFormat.Format32bppRgb);
            }
            using (Graphics s = Graphics.FromImage(step))
            {
                s.PixelOffsetMode = PixelOffsetMode.Half;
                s.InterpolationMode = InterpolationMode.NearestNeighbor;
                s.DrawImage(frame, new Rectangle(Point.Empty, stepSize));
            }
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(step, dest, 0, 0, step.Width, step.Height, GraphicsUnit.Pixel, edges);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                frame?.Dispose();
                step?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
