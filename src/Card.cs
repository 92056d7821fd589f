using System.Drawing;
using System.Windows.Forms;

namespace PvBorderless
{
    // A rounded panel in the card colour on the window background. The padding keeps docked
    // children clear of the rounded edge.
    public class Card : Panel
    {
        public Card()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Padding = new Padding(Theme.Px(16));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Bg);
            Theme.FillRound(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Theme.Px(8), Theme.Card, Theme.Border);
        }
    }
}
