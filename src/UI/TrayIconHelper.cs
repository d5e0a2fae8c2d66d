using System.Drawing;
using System.Drawing.Drawing2D;

namespace SyneFen.UI
{
    /// <summary>
    /// Desenha em codigo os icones da bandeja, sem arquivos de imagem: um circulo com uma cor por
    /// estado, para que os quatro estados sejam distinguidos de relance.
    /// </summary>
    public static class TrayIconHelper
    {
        /// <summary>
        /// Each call returns a new Icon, which the caller owns and disposes. Active is green,
        /// Syncing blue, Paused grey and Warning orange.
        /// </summary>
        public static Icon CreateTrayIcon(TrayVisualState state)
        {
            Color fill = Color.ForestGreen;
            if (state == TrayVisualState.Syncing)
                fill = Color.RoyalBlue;
            else if (state == TrayVisualState.Paused)
                fill = Color.Gray;
            else if (state == TrayVisualState.Warning)
                fill = Color.DarkOrange;

            using (Bitmap bitmap = new Bitmap(16, 16))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen border = new Pen(Color.FromArgb(60, 60, 60)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.FillEllipse(brush, 1, 1, 13, 13);
                    g.DrawEllipse(border, 1, 1, 13, 13);
                }
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
