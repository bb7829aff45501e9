/*
 * Shows the free space of one drive root with a used-space bar, reading the drive again only on
 * every tenth Update. The constructor reads it at once. Later reads that find the drive not ready,
 * or that fail, keep the previous figures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal sealed class DiskModule : Module
    {
        private readonly string root;
        private string label = "", format = "";
        private DriveType type;
        /// <summary>
        /// Both stay 0 until a successful read.
        /// </summary>
        private long total, free;           // Bajty
        private int tick;

        public DiskModule(DriveInfo drive)
        {
            root = drive.Name;
            Read(drive);
        }

        public string Root { get { return root; } }

        public override void Update()
        {
            // tick counts calls, so reads happen on the 10th, 20th and later multiples.
            if (++tick % 10 != 0) return;
            // Errors from creating the DriveInfo are swallowed, and the old values stay.
            try { Read(new DriveInfo(root)); }
            catch (Exception) { }
        }

        private void Read(DriveInfo d)
        {
            try
            {
                // A drive that is not ready leaves every field unchanged.
                if (!d.IsReady) return;
                type = d.DriveType;
                total = d.TotalSize;
                free = d.TotalFreeSpace;
                label = d.VolumeLabel;
                format = d.DriveFormat;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A zero total gives 0 percent instead of dividing by zero.
        /// </summary>
        private double UsedPercent { get { return total > 0 ? 100.0 * (total - free) / total : 0; } }
        /// <summary>
        /// Drops the trailing backslash, so "C:\" becomes "C:".
        /// </summary>
        private string Letter { get { return root.TrimEnd('\\'); } }

        public override int Measure(RenderContext rc)
        {
            // Measured from 0.88 of the total size, so the width stays fixed while the free space
            // changes. It adds a 5-unit gap and a 20-unit bar.
            return rc.TextWidth(Letter + " ") + rc.TextWidth(Format.Bytes(total * 0.88))
                 + rc.S(5f) + rc.S(20f);
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            int x = rc.DrawText(Letter + " ", b.Left, b, rc.Theme.Dim);
            rc.DrawText(Format.Bytes(free), x, b, rc.Theme.Text);
            int barWidth = rc.S(20f);
            rc.DrawMeter(b.Right - barWidth, b, barWidth, UsedPercent, rc.Theme.ForLevel(UsedPercent));
        }

        public override string GetTooltip(Point p)
        {
            // Only removable and network drives get their own wording; every other type counts as
            // a local disk.
            string kind = type == DriveType.Removable ? "Vyměnitelný disk"
                        : type == DriveType.Network ? "Síťová jednotka" : "Místní disk";
            // An empty or blank volume label falls back to the drive kind.
            string name = string.IsNullOrWhiteSpace(label) ? kind : label;
            return name + " (" + Letter + ")  " + format + "\n"
                 + "Volné: " + Format.Bytes(free) + " z " + Format.Bytes(total) + "\n"
                 + "Využito: " + Format.Percent(UsedPercent) + "\n\nKlepnutím otevřete v Průzkumníkovi.";
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            Open(root);
        }
    }
}
