/*
 * Reads the tick count since boot on each Update, shows it as running time, and in the tooltip
 * derives the start moment by subtracting it from the local clock.
 */
using System;
using System.Drawing;

namespace StatBar.Modules
{
    // Time since the last boot.  With Fast Startup enabled "Shut down" merely
    // hibernates the kernel, so the count continues across it; the tooltip
    // states this where the platform has Fast Startup.
    internal sealed class UptimeModule : Module
    {
        private TimeSpan uptime;

        public UptimeModule()
        {
            Update();
        }

        /// <summary>
        /// Not clickable; the class has no OnClick override.
        /// </summary>
        public override bool IsClickable
        {
            get { return false; }
        }

        public override void Update()
        {
            // The native tick count is treated as milliseconds.
            uptime = TimeSpan.FromMilliseconds(Native.GetTickCount64());
        }

        public override int Measure(RenderContext rc)
        {
            // A fixed template with a two-digit day count sets the width, so the text keeps its
            // place as the value grows.
            return rc.TextWidth("Běží ") + rc.TextWidth("99 d 00:00");
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            int x = rc.DrawText("Běží ", b.Left, b, rc.Theme.Dim);
            rc.DrawText(Format.Uptime(uptime), x, b, rc.Theme.Text);
        }

        public override string GetTooltip(Point p)
        {
            string caveat = Platform.HasFastStartup(Platform.Current)
                ? "\n\nPozn.: při zapnutém Rychlém spuštění Windows se vypnutí\n"
                  + "nepočítá jako restart, doba běží dál."
                : "";
            // The start time is local now minus the uptime, in the general short pattern; the Fast
            // Startup caveat is added only where Platform reports that feature.
            return string.Format("Počítač běží {0}\nSpuštěn: {1:g}",
                Format.Uptime(uptime), DateTime.Now - uptime) + caveat;
        }
    }
}
