using System.Drawing;
using System.Drawing.Drawing2D;

namespace CodeRoam
{
    /// <summary>
    /// The logo. Its art is missing, so this is a plain stand-in drawn in code: a speech
    /// bubble holding two arrows that chase each other round.
    /// </summary>
    internal static class Icons
    {
        /// <summary>White, for the brand panel.</summary>
        public static Image LogoWhite() { return Logo(128, true); }

        /// <summary>In the brand gradient, for light backgrounds and the tray icon.</summary>
        public static Image Logo256() { return Logo(256, false); }

        static Image Logo(int size, bool white)
        {
            var b = new Bitmap(size, size);
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.ScaleTransform(size / 64f, size / 64f);
                var box = new RectangleF(3, 5, 58, 46);
                using (var bubble = Theme.Round(box, 14))
                using (var fill = white ? (Brush)new SolidBrush(Color.White) : Theme.Brand(new RectangleF(0, 0, 64, 64), 45))
                {
                    bubble.AddPolygon(new[] { new PointF(14, 48), new PointF(28, 48), new PointF(12, 61) });
                    g.FillPath(fill, bubble);
                }
                using (var pen = new Pen(white ? Theme.Accent : Color.White, 4.5f) { StartCap = LineCap.Round, EndCap = LineCap.ArrowAnchor })
                {
                    g.DrawArc(pen, 19, 15, 26, 26, 200, 140);
                    g.DrawArc(pen, 19, 15, 26, 26, 20, 140);
                }
            }
            return b;
        }
    }
}
