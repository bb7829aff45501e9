/*
 * Samples the local time on each Update and renders weekday, short date and time in the current
 * culture's patterns, right-aligned in its bounds. The showSeconds callback is invoked on every
 * formatting, so switching between long and short time takes effect without rebuilding the module.
 * Measure reserves the widest text for whichever setting is current when it runs. The tooltip
 * shows the long date, the ISO week and the day of the year, and a click opens the date and time
 * settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StatBar.Modules
{
    // A sampled now, never re-read inside Draw, so date and time always
    // come from the same instant.
    internal sealed class ClockModule : Module
    {
        private DateTime now = DateTime.Now;
        private readonly Func<bool> showSeconds;

        public ClockModule(Func<bool> showSeconds)
        {
            this.showSeconds = showSeconds;
        }

        public override bool AlignRight
        {
            get { return true; }
        }

        public override void Update()
        {
            now = DateTime.Now;
        }

        private string Text(DateTime t)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string time = showSeconds()
                ? t.ToString(culture.DateTimeFormat.LongTimePattern, culture)
                : t.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
            // Two spaces separate the weekday abbreviation, the date and the time.
            return t.ToString("ddd", culture) + "  "
                 + t.ToString(culture.DateTimeFormat.ShortDatePattern, culture) + "  " + time;
        }

        // The longest rendering the culture's own patterns produce: every day
        // name over a week of late-December dates at a late time of day.
        public override int Measure(RenderContext rc)
        {
            // Seven days from 28 December run to 3 January, covering every weekday, two-digit days
            // and months, and 23 as the hour.
            var widest = new DateTime(2000, 12, 28, 23, 58, 58);
            int width = 0;
            for (int d = 0; d < 7; d++)
                width = Math.Max(width, rc.TextWidth(Text(widest.AddDays(d))));
            return width;
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            string s = Text(now);
            // Placed by its measured width against the right edge, so longer text grows to the
            // left.
            rc.DrawText(s, b.Right - rc.TextWidth(s), b, rc.Theme.Text);
        }

        public override string GetTooltip(Point p)
        {
            // The week number comes from Format.IsoWeek; the day of the year is 1-based, from
            // DayOfYear.
            return string.Format("{0}\nTýden č. {1}, {2}. den v roce\n\nKlepnutím otevřete nastavení data a času.",
                now.ToString("D", System.Globalization.CultureInfo.CurrentCulture),
                Format.IsoWeek(now), now.DayOfYear);
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            Module.Open(Platform.DateTimeSettings(Platform.Current));
        }
    }
}
