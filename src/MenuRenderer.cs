using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // Paints the context menus in the theme's colours. MainForm makes a new one on every theme change.
    public class MenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The whole strip takes the card colour, so the menu matches the main window's cards in
        /// either theme.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        // The image column takes the menu colour instead of the default grey band.
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        /// <summary>
        /// DrawRectangle covers one pixel past the width and height it is given, so the -1 keeps
        /// the right and bottom edges inside the strip.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only a selected item that is enabled gets the highlight; a disabled item under the
            // mouse keeps the plain background.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            // Inset by Px(4) on each side, hence Px(8) off the width, and by 1 px at the top and
            // bottom, so the rounded highlight stays clear of the menu border and of the next
            // item.
            var r = new Rectangle(Theme.Px(4), 1, e.Item.Width - Theme.Px(8), e.Item.Height - 2);
            Theme.FillRound(e.Graphics, r, Theme.Px(4), Theme.Hover, Color.Empty);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn in Theme.Disabled rather than the base renderer's own
            // colour.
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle,
                e.Item.Enabled ? Theme.Text : Theme.Disabled, e.TextFormat);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The separator is a single line across the item's middle, indented Px(8) from each
            // side.
            int y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.Px(8), y, e.Item.Width - Theme.Px(8), y);
        }
    }
}
