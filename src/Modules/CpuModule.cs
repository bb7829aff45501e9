/*
 * Samples the system's idle, kernel and user times on each Update and derives processor load from
 * the change since the previous sample. The last 40 values are kept for the graph. The first
 * sample only seeds the counters, so usage is 0 and the history empty until the second Update; the
 * constructor takes that first sample. Draw prints the percentage right-aligned in a fixed slot
 * and, when showGraph returns true, a filled area graph after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StatBar.Modules
{
    internal sealed class CpuModule : Module
    {
        private const int HistoryLength = 40;
        private readonly Func<bool> showGraph;

        /// <summary>
        /// Cumulative times from the previous sample, subtracted from the next one.
        /// </summary>
        private long idle, kernel, user;
        private bool haveSample;
        private double usage;
        private readonly Queue<double> history = new Queue<double>();

        public CpuModule(Func<bool> showGraph)
        {
            this.showGraph = showGraph;
            Update();
        }

        public double Usage { get { return usage; } }
        private static readonly string ProcessorName = ReadProcessorName();

        public override void Update()
        {
            long i, k, u;
            // A failed call keeps the previous sample and usage as they were.
            if (!Native.GetSystemTimes(out i, out k, out u)) return;
            if (haveSample)
            {
                usage = Calc.CpuUsage(idle, kernel, user, i, k, u);
                history.Enqueue(usage);
                while (history.Count > HistoryLength) history.Dequeue();
            }
            idle = i; kernel = k; user = u;
            haveSample = true;
        }

        public override int Measure(RenderContext rc)
        {
            // Measures the widest value, "100 %", so the width does not change with the number.
            // The graph adds 6 + 40 scaled units.
            return rc.TextWidth("CPU ") + rc.TextWidth("100 %")
                 + (showGraph() ? rc.S(6f) + rc.S(40f) : 0);
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            int x = rc.DrawText("CPU ", b.Left, b, rc.Theme.Dim);

            string value = Format.Percent(usage);
            int numberSlot = rc.TextWidth("100 %");          // Konstantní šířka – čísla nepoletují
            // Right-aligned: the value starts at slot end minus its own width.
            rc.DrawText(value, x + numberSlot - rc.TextWidth(value), b, rc.Theme.Text);
            x += numberSlot;

            if (!showGraph()) return;
            x += rc.S(6f);
            int gw = rc.S(40f), top = b.Top + rc.S(4f), bottom = b.Bottom - rc.S(4f);
            Rectangle graph = Rectangle.FromLTRB(x, top, x + gw, bottom);
            using (SolidBrush back = new SolidBrush(rc.Theme.Track))
                rc.Graphics.FillRectangle(back, graph);
            double[] h = history.ToArray();
            // At least two values are needed to draw a line.
            if (h.Length < 2) return;
            // The spacing depends on HistoryLength, not on the current count, so a partial history
            // grows in from the right edge. At 40 pixels wide the step is 40 / 39 ≈ 1.03, and with
            // 10 values the start is right - 9 * step.
            float step = graph.Width / (float)(HistoryLength - 1);
            float start = graph.Right - (h.Length - 1) * step;
            List<PointF> points = new List<PointF>();
            // The first and last points sit on the bottom edge, so the polygon fills the area
            // under the curve.
            points.Add(new PointF(start, graph.Bottom));
            for (int i = 0; i < h.Length; i++)
                points.Add(new PointF(start + i * step, graph.Bottom - (float)(h[i] / 100.0 * graph.Height)));
            points.Add(new PointF(graph.Right, graph.Bottom));
            Graphics gr = rc.Graphics;
            SmoothingMode oldMode = gr.SmoothingMode;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            // The clip keeps antialiased edges, and any value over 100, inside the graph
            // rectangle. It is restored afterwards.
            Region oldClip = gr.Clip;
            gr.SetClip(graph);
            // The fill colour follows the current usage and is partly transparent.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(160, rc.Theme.ForLevel(usage))))
                gr.FillPolygon(fill, points.ToArray());
            gr.Clip = oldClip;
            oldClip.Dispose();   // Clip hands out a copy, and setting it copies again
            gr.SmoothingMode = oldMode;
        }

        public override string GetTooltip(Point p)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("Procesor: " + Format.Percent(usage));
            if (!string.IsNullOrEmpty(ProcessorName)) text.AppendLine(ProcessorName);
            text.Append(string.Format("Logických procesorů: {0}", Environment.ProcessorCount));
            Native.PERFORMANCE_INFORMATION info;
            if (TryPerformanceInfo(out info))
                text.Append(string.Format("\nProcesy: {0}   Vlákna: {1}   Popisovače: {2}",
                    info.ProcessCount, info.ThreadCount, info.HandleCount));
            text.Append("\n\nKlepnutím otevřete Správce úloh.");
            return text.ToString();
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            Open("taskmgr.exe");
        }

        /// <summary>
        /// Returns false with an empty struct when the function is not exported, so callers just
        /// leave out the extra lines. MemoryModule uses it too.
        /// </summary>
        internal static bool TryPerformanceInfo(out Native.PERFORMANCE_INFORMATION info)
        {
            try { return Native.GetPerformanceInfo(out info, (uint)Marshal.SizeOf(typeof(Native.PERFORMANCE_INFORMATION))); }
            catch (EntryPointNotFoundException) { info = new Native.PERFORMANCE_INFORMATION(); return false; }
        }

        /// <summary>
        /// Reads the name of the first processor once, when the type is initialised. Any failure
        /// gives null, and the tooltip then skips that line.
        /// </summary>
        private static string ReadProcessorName()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    string name = (key != null ? key.GetValue("ProcessorNameString") : null) as string;
                    return name != null ? name.Trim() : null;
                }
            }
            catch { return null; }
        }
    }
}
