using System;
using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // A black surface over the game's area, kept directly behind the game, so whatever the game
    // leaves uncovered is black. It never takes the focus and stays out of the taskbar.
    public class Backdrop : Form
    {
        private readonly IntPtr game;
        private readonly Rectangle area;

        public Backdrop(IntPtr game, Rectangle area)
        {
            this.game = game;
            this.area = area;
            Text = "PV Borderless Backdrop";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Bounds = area;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= (int)(Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
                return cp;
            }
        }

        // Creating the window may move or resize it, so the first show puts it back on the area.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Bounds = area;
        }

        // ゲームのすぐ後ろへ
        public void KeepBehindGame()
        {
            Native.SetWindowPos(Handle, game, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }
    }
}
