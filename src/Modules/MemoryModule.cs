/*
 * Reads physical memory status on each Update and shows used and total memory with a usage bar at
 * the right edge. The tooltip adds commit and cache figures from the performance info. Those
 * figures are counted in pages and converted to bytes.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal sealed class MemoryModule : Module
    {
        /// <summary>
        /// Holds the last successful reading; a failed call leaves it unchanged.
        /// </summary>
        private Native.MEMORYSTATUSEX status;

        public MemoryModule()
        {
            Update();
        }

        private double UsedBytes { get { return status.ullTotalPhys - status.ullAvailPhys; } }
        /// <summary>
        /// A zero total, before any successful reading, gives 0 instead of dividing by zero.
        /// </summary>
        private double Percent { get { return status.ullTotalPhys == 0 ? 0 : 100.0 * UsedBytes / status.ullTotalPhys; } }

        public override void Update()
        {
            Native.MEMORYSTATUSEX info = new Native.MEMORYSTATUSEX();
            // dwLength must hold the struct size before the call.
            info.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            if (Native.GlobalMemoryStatusEx(ref info)) status = info;
        }

        private string ValueText(double used)
        {
            return Format.Bytes(used) + " / " + Format.Bytes(status.ullTotalPhys);
        }

        public override int Measure(RenderContext rc)
        {
            // The width is measured from 0.88 of the total, so it depends only on the total and
            // stays fixed as usage changes. It adds a 6-unit gap and a 32-unit bar.
            return rc.TextWidth("RAM ") + rc.TextWidth(ValueText(status.ullTotalPhys * 0.88))
                 + rc.S(6f) + rc.S(32f);
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            int x = rc.DrawText("RAM ", b.Left, b, rc.Theme.Dim);
            rc.DrawText(ValueText(UsedBytes), x, b, rc.Theme.Text);
            int barWidth = rc.S(32f);
            // The bar is anchored to the right edge, so any spare width falls between the text and
            // the bar.
            int barLeft = b.Right - barWidth;
            rc.DrawMeter(barLeft, b, barWidth, Percent, rc.Theme.ForLevel(Percent));
        }

        public override string GetTooltip(Point p)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("Paměť: " + Format.Percent(Percent) + " využito");
            text.AppendLine("Využito: " + Format.Bytes(UsedBytes));
            text.AppendLine("K dispozici: " + Format.Bytes(status.ullAvailPhys));
            text.Append("Celkem: " + Format.Bytes(status.ullTotalPhys));
            Native.PERFORMANCE_INFORMATION info;
            if (CpuModule.TryPerformanceInfo(out info))
            {
                // Page counts are multiplied by the page size to give bytes.
                double page = info.PageSize.ToUInt64();
                text.Append("\nPotvrzeno: " + Format.Bytes(info.CommitTotal.ToUInt64() * page)
                    + " / " + Format.Bytes(info.CommitLimit.ToUInt64() * page));
                text.Append("\nMezipaměť: " + Format.Bytes(info.SystemCache.ToUInt64() * page));
            }
            text.Append("\n\nKlepnutím otevřete Sledování prostředků.");
            return text.ToString();
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            Open("resmon.exe");
        }
    }
}
