/*
 * Carries the drawing state for one paint, shared by every module: graphics, font, theme, scale
 * and bar height. S turns design units into pixels. The text helpers measure and draw with
 * identical flags, so the widths returned from Measure match what Draw paints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TFlags = System.Windows.Forms.TextFormatFlags;

namespace StatBar.Modules
{
    internal sealed class RenderContext
    {
        public Graphics Graphics;
        public Font Font;
        public Theme Theme;
        /// <summary>
        /// Pixels per design unit. S rounds value * Scale, so S(6) at 1.25 is 8.
        /// </summary>
        public float Scale;
        public int BarHeight;
        public Color Background;

        // NoPadding je zásadní: při nulovém vnitřním okraji DrawText a MeasureText
        // počítají stejně široký rámec, takže šířka lišty souhlasí s tím, co kreslíme.
        public const TFlags Flags = TFlags.NoPrefix | TFlags.SingleLine | TFlags.VerticalCenter | TFlags.NoPadding;

        public int S(float value)
        {
            return (int)Math.Round(value * Scale);
        }

        public int TextWidth(string text)
        {
            // Width is unbounded and height limited to the bar, so the result is the single-line
            // width of the text.
            return TextRenderer.MeasureText(Graphics, text, Font,
                new Size(int.MaxValue, BarHeight), Flags).Width;
        }

        /// <summary>
        /// Returns the x just past the text so callers can chain the next piece. The 2 extra pixels
        /// in the target rectangle do not move the returned position.
        /// </summary>
        public int DrawText(string text, int x, Rectangle bounds, Color color)
        {
            int width = TextWidth(text);
            TextRenderer.DrawText(Graphics, text, Font,
                new Rectangle(x, bounds.Top, width + 2, bounds.Height),
                color, Background, Flags);
            return x + width;
        }

        /// <summary>
        /// The track is at least 4 pixels tall and centred vertically. Percent is clamped to
        /// 0..100, so the fill never overruns the track or goes negative. At width 32 and 37.5
        /// percent, filled = 12.
        /// </summary>
        public void DrawMeter(int x, Rectangle bounds, int width, double percent, Color fill)
        {
            int height = Math.Max(4, S(6f));
            Rectangle track = new Rectangle(x, bounds.Top + (bounds.Height - height) / 2, width, height);
            using (SolidBrush back = new SolidBrush(Theme.Track))
                Graphics.FillRectangle(back, track);
            int filled = (int)Math.Round(width * Math.Max(0, Math.Min(100, percent)) / 100.0);
            if (filled <= 0) return;
            using (SolidBrush f = new SolidBrush(fill))
                Graphics.FillRectangle(f, new Rectangle(track.X, track.Y, filled, track.Height));
        }
    }
}
