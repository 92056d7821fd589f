using System;
using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // A flat rounded button sized to its text: accent-filled when primary, the control fill
    // otherwise, greyed out while disabled. Paints from Theme, so a theme change needs only a repaint.
    public class FluentButton : Button
    {
        private readonly bool primary;
        private bool hot;

        public FluentButton(string text, bool primary)
        {
            this.primary = primary;
            FlatStyle = FlatStyle.Flat;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            Margin = new Padding(0, 0, Theme.Px(8), 0);
            Text = text;
        }

        // The size follows the text and the font the button inherits from its parent.
        void FitSize()
        {
            Size t = TextRenderer.MeasureText(Text, Font);
            Size = new Size(t.Width + Theme.Px(24), Math.Max(Theme.Px(32), t.Height + Theme.Px(8)));
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitSize(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitSize(); }
        protected override void OnMouseEnter(EventArgs e) { hot = true; base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; base.OnMouseLeave(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Color fill, text, border = Color.Empty;
            if (!Enabled) { fill = Theme.ControlFill; text = Theme.Disabled; }
            else if (primary) { fill = hot ? Color.FromArgb(220, Theme.Accent) : Theme.Accent; text = Theme.AccentText; }
            else { fill = hot ? Theme.Hover : Theme.ControlFill; text = Theme.Text; border = Theme.Border; }
            if (Focused && ShowFocusCues) border = Theme.Text;
            Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Theme.Px(4), fill, border);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
