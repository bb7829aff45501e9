/*
 * Keeps the last PowerStatus snapshot, refreshed by Update, and derives from it availability, a
 * clamped percentage and whether mains power is connected. Draw paints a small battery icon with a
 * proportional fill coloured by charge level. It adds a bolt on mains power and writes the
 * percentage beside the icon. The tooltip and click use the same snapshot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal sealed class BatteryModule : Module
    {
        private PowerStatus status = SystemInformation.PowerStatus;

        // A machine without a battery reports NoSystemBattery.
        public override bool IsAvailable
        {
            get
            {
                // Hidden when the charge status has the NoSystemBattery bit set or is exactly
                // Unknown.
                return (status.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0
                    && status.BatteryChargeStatus != BatteryChargeStatus.Unknown;
            }
        }

        private double Percent
        {
            // BatteryLifePercent is a fraction, so 0.37 becomes 37; the clamp keeps out-of-range
            // readings within 0 to 100.
            get { return Math.Max(0f, Math.Min(100f, status.BatteryLifePercent * 100f)); }
        }

        private bool OnAc
        {
            get { return status.PowerLineStatus == PowerLineStatus.Online; }
        }

        public override void Update()
        {
            status = SystemInformation.PowerStatus;
        }

        public override int Measure(RenderContext rc)
        {
            return rc.S(24) + rc.S(4) + rc.TextWidth("100 %");
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            Graphics g = rc.Graphics;

            int height = rc.S(10), bodyWidth = rc.S(20);
            var outline = new Rectangle(b.Left, b.Top + (b.Height - height) / 2, bodyWidth, height);

            // The thresholds are inclusive: 10 or less is Critical and up to 20 is Warning, e.g.
            // 15 is Warning and 20.5 uses Text.
            Color fill = Percent <= 10 ? rc.Theme.Critical
                       : Percent <= 20 ? rc.Theme.Warning
                       : rc.Theme.Text;

            using (var pen = new Pen(rc.Theme.Text, Math.Max(1, rc.S(1))))
                g.DrawRectangle(pen, outline);
            // The terminal nub sits one pixel past the outline, starting a quarter of the height
            // down and half the height plus one tall.
            using (var brush = new SolidBrush(rc.Theme.Text))
                g.FillRectangle(brush, new Rectangle(outline.Right + 1, outline.Top + height / 4,
                                                     Math.Max(2, rc.S(2)), height / 2 + 1));

            int inset = Math.Max(2, rc.S(2));
            // DrawRectangle covers Width plus one pixels, hence the +1. For example, width 20 and
            // inset 2 at 50% give (20-4+1)*0.5 = 8.5, truncated to 8.
            int fillWidth = (int)((outline.Width - 2 * inset + 1) * Percent / 100.0);
            using (var brush = new SolidBrush(fill))
                g.FillRectangle(brush, new Rectangle(outline.Left + inset, outline.Top + inset,
                                                     fillWidth, outline.Height - 2 * inset + 1));

            // On AC a lightning bolt is drawn over the gauge.
            if (OnAc)
            {
                // Smoothing is saved and restored so that anti-aliasing applies only to the bolt.
                SmoothingMode sm = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float cx = outline.Left + outline.Width / 2f, top = outline.Top - rc.S(2),
                      bottom = outline.Bottom + rc.S(2), unit = rc.Scale;
                // Six points form a zigzag bolt centred horizontally on the body, reaching rc.S(2)
                // past its top and bottom.
                var bolt = new PointF[] {
                    new PointF(cx + 2*unit, top),
                    new PointF(cx - 3*unit, (top + bottom) / 2 + 1*unit),
                    new PointF(cx, (top + bottom) / 2 + 1*unit),
                    new PointF(cx - 2*unit, bottom),
                    new PointF(cx + 3*unit, (top + bottom) / 2 - 1*unit),
                    new PointF(cx, (top + bottom) / 2 - 1*unit) };
                // Stroked first in the background colour and then filled, so the outer half of the
                // stroke leaves a halo between the bolt and the gauge beneath.
                using (var pen = new Pen(rc.Background, 2 * unit))
                    g.DrawPolygon(pen, bolt);
                using (var brush = new SolidBrush(rc.Theme.Warning))
                    g.FillPolygon(brush, bolt);
                g.SmoothingMode = sm;
            }

            // The offset of 28 equals the 24 plus 4 that Measure reserves before the text.
            rc.DrawText(Format.Percent(Percent), b.Left + rc.S(28), b, rc.Theme.Text);
        }

        public override string GetTooltip(Point p)
        {
            // Shows charging only on mains with the Charging bit set; mains without that bit reads
            // as merely connected.
            string state = OnAc
                ? ((status.BatteryChargeStatus & BatteryChargeStatus.Charging) != 0 ? "nabíjí se" : "připojeno k napájení")
                : "na baterii";
            // Remaining time appears only on battery and when positive, which excludes the -1
            // reported when it is unknown.
            string left = !OnAc && status.BatteryLifeRemaining > 0
                ? "\nZbývá: " + Format.Duration(TimeSpan.FromSeconds(status.BatteryLifeRemaining))
                : "";
            return "Baterie: " + Format.Percent(Percent) + ", " + state + left
                 + "\n\nKlepnutím otevřete nastavení napájení.";
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            Module.Open(Platform.PowerSettings(Platform.Current));
        }
    }
}
