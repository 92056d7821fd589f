using System;
using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // An owner-drawn list: per row an icon, the primary text with the secondary text under it, and a
    // badge pill at the right. The selected row gets a rounded highlight with an accent bar.
    public class FluentList : ListBox
    {
        /// <summary>Row parts taken from an item; a null function or a null result draws nothing.</summary>
        public Func<object, string> Primary, Secondary, Badge;
        public Func<object, Icon> IconOf;
        private bool heightSet;

        public FluentList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            SetStyle(ControlStyles.ResizeRedraw, true);   // the badge sits at the right edge
            FitHeight();
        }

        /// <summary>
        /// Until the caller sets it, the row height follows the font for two lines of text; a list made
        /// before Theme.S is set gets its height once it takes the window's font.
        /// </summary>
        public override int ItemHeight
        {
            get { return base.ItemHeight; }
            set { heightSet = true; base.ItemHeight = value; }
        }

        void FitHeight()
        {
            if (!heightSet) base.ItemHeight = Math.Min(255, Font.Height * 2 + Theme.Px(14));
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitHeight(); }

        public void ApplyTheme()
        {
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            if (IsHandleCreated) Theme.SetWindowTheme(Handle, Theme.Dark ? "DarkMode_Explorer" : "Explorer");
            Invalidate();
        }

        // The scroll bar takes the theme once the window exists.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyTheme();
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, r);
            if (e.Index < 0 || e.Index >= Items.Count) return;
            object item = Items[e.Index];
            const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

            if ((e.State & DrawItemState.Selected) != 0)
            {
                Rectangle sel = Rectangle.Inflate(r, -Theme.Px(2), -Theme.Px(2));
                Theme.FillRound(g, sel, Theme.Px(6), Theme.Hover, Color.Empty);
                Theme.FillRound(g, new Rectangle(sel.X, sel.Y + sel.Height / 4, Theme.Px(3), sel.Height / 2), Theme.Px(2), Theme.Accent, Color.Empty);
            }

            int x = r.X + Theme.Px(12), right = r.Right - Theme.Px(12);
            int icon = Math.Min(Theme.Px(32), r.Height - Theme.Px(8));
            Icon ic = IconOf?.Invoke(item);
            if (ic != null) g.DrawIcon(ic, new Rectangle(x, r.Y + (r.Height - icon) / 2, icon, icon));
            x += icon + Theme.Px(10);

            string badge = Badge?.Invoke(item);
            if (badge != null)
            {
                Size t = TextRenderer.MeasureText(badge, Font, Size.Empty, flags);
                var pill = new Rectangle(right - t.Width - Theme.Px(8), r.Y + (r.Height - t.Height - Theme.Px(4)) / 2, t.Width + Theme.Px(8), t.Height + Theme.Px(4));
                Theme.FillRound(g, pill, pill.Height / 2, Theme.Accent, Color.Empty);
                TextRenderer.DrawText(g, badge, Font, pill, Theme.AccentText, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                right = pill.X - Theme.Px(8);
            }

            string primary = Primary?.Invoke(item), secondary = Secondary?.Invoke(item);
            int line = Font.Height;
            int y = r.Y + (r.Height - (secondary != null ? line * 2 : line)) / 2;
            // Each text may run to the row's bottom, so a taller fallback font is not cut off.
            if (primary != null) TextRenderer.DrawText(g, primary, Font, new Rectangle(x, y, right - x, r.Bottom - y), ForeColor, flags);
            if (secondary != null) TextRenderer.DrawText(g, secondary, Font, new Rectangle(x, y + line, right - x, r.Bottom - y - line), Theme.SubText, flags);
        }
    }
}
