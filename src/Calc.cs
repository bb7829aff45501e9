/*
 * The bar's arithmetic, kept apart from the window code: app-bar rectangles, processor load from
 * two time samples, the placement of modules along the bar, transfer rates and search URLs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace StatBar
{
    internal struct Slot
    {
        public int X;
        public int Width;

        public Slot(int x, int width)
        {
            X = x;
            Width = width;
        }
    }

    internal static class Calc
    {
        /// <summary>
        /// The monitor's full width, height pixels tall, along its top or bottom edge.
        /// </summary>
        public static Rectangle ProposedBarRect(Rectangle monitor, BarEdge edge, int height)
        {
            int y = edge == BarEdge.Bottom ? monitor.Bottom - height : monitor.Top;
            return new Rectangle(monitor.Left, y, monitor.Width, height);
        }

        /// <summary>
        /// Keeps the side of the granted rectangle that touches the chosen edge and makes it
        /// height pixels tall again.
        /// </summary>
        public static Rectangle FitToEdge(Rectangle granted, BarEdge edge, int height)
        {
            int y = edge == BarEdge.Bottom ? granted.Bottom - height : granted.Top;
            return new Rectangle(granted.Left, y, granted.Width, height);
        }

        /// <summary>
        /// Busy share of the time between two GetSystemTimes samples, in percent. Kernel time
        /// includes idle time.
        /// </summary>
        public static double CpuUsage(long idle0, long kernel0, long user0, long idle1, long kernel1, long user1)
        {
            long total = (kernel1 - kernel0) + (user1 - user0);
            if (total <= 0) return 0;
            double busy = total - (idle1 - idle0);
            return Math.Max(0, Math.Min(100, 100.0 * busy / total));
        }

        /// <summary>
        /// One slot per width, the left ones first. Left modules run from the left end and right
        /// modules end at the right end, half a gap in from each end and a gap apart. A width of
        /// 0 gives an empty slot and takes no gap. The right side keeps its place, and left slots
        /// that would reach into it are cut short, down to a width of 0 or less.
        /// </summary>
        public static List<Slot> Arrange(int width, List<int> left, List<int> right, int gap)
        {
            Slot[] rightSlots = new Slot[right.Count];
            int end = width - gap / 2;
            for (int i = right.Count - 1; i >= 0; i--)
            {
                if (right[i] == 0) { rightSlots[i] = new Slot(end, 0); continue; }
                rightSlots[i] = new Slot(end - right[i], right[i]);
                end -= right[i] + gap;
            }
            // end is now the last x a left module may reach.
            List<Slot> slots = new List<Slot>();
            int x = gap / 2;
            foreach (int w in left)
            {
                if (w == 0) { slots.Add(new Slot(x, 0)); continue; }
                slots.Add(new Slot(x, Math.Min(w, end - x)));
                x += w + gap;
            }
            slots.AddRange(rightSlots);
            return slots;
        }

        /// <summary>
        /// Bytes per second; 0 when no time has passed or the counter went back (a reset).
        /// </summary>
        public static double Rate(long previous, long current, double seconds)
        {
            if (seconds <= 0 || current < previous) return 0;
            return (current - previous) / seconds;
        }

        /// <summary>
        /// Puts the escaped, trimmed text in place of each {q}; a template without {q} gets the
        /// text appended.
        /// </summary>
        public static string SearchUrl(string template, string text)
        {
            string q = Uri.EscapeDataString(text.Trim());
            return template.Contains("{q}") ? template.Replace("{q}", q) : template + q;
        }
    }
}
