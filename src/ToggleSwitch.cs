using System;
using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // An on/off switch with its label to the right, sized to the label. A click or Space toggles it.
    public class ToggleSwitch : Control
    {
        private bool on;

        /// <summary>Raised only when Checked actually changes, whether by the user or by code.</summary>
        public event EventHandler CheckedChanged;

        public ToggleSwitch(string text)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            Text = text;
        }

        public bool Checked
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // The size follows the label and the font the switch inherits from its parent. Switches made
        // before Theme.S is set get the right size once they take the window's font.
        void FitSize()
        {
            Size t = TextRenderer.MeasureText(Text, Font);
            Size = new Size(Theme.Px(50) + t.Width, Math.Max(Theme.Px(24), t.Height + Theme.Px(4)));
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitSize(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitSize(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        // On the button's release over the switch, so each click of a quick pair toggles too.
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) Checked = !Checked;
        }

        // On release, so a held key toggles once.
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space) Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int w = Theme.Px(40), h = Theme.Px(20), y = (Height - h) / 2;
            var track = new Rectangle(0, y, w - 1, h - 1);
            // オンはアクセント色で塗り、オフは枠だけ
            Theme.FillRound(g, track, h / 2, on ? Theme.Accent : Color.Empty, on ? Color.Empty : Theme.SubText);
            int k = h - Theme.Px(8);
            using (var b = new SolidBrush(on ? Theme.AccentText : Theme.SubText))
                g.FillEllipse(b, on ? w - Theme.Px(4) - k : Theme.Px(4), y + (h - k) / 2, k, k);

            var label = new Rectangle(Theme.Px(50), 0, Width - Theme.Px(50), Height);
            TextRenderer.DrawText(g, Text, Font, label, ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, label, ForeColor, BackColor);
        }
    }
}
