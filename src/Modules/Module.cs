/*
 * Base type for the parts of the strip. The host sets Bounds and Hover, calls Update for fresh
 * data, Measure for the width, then OnLayout and Draw. Tooltips and clicks are routed here with
 * points in the host's coordinates. Open starts a target through the shell and reports failures in
 * a logged message box instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal abstract class Module
    {
        public Rectangle Bounds { get; set; }
        /// <summary>
        /// Null when the pointer is not over the module.
        /// </summary>
        public Point? Hover { get; set; }

        public virtual bool IsAvailable { get { return true; } }
        public virtual bool AlignRight { get { return false; } }
        public virtual bool IsClickable { get { return true; } }
        public virtual bool HighlightWhole { get { return true; } }

        public abstract void Update();
        public abstract int Measure(RenderContext rc);
        public abstract void Draw(RenderContext rc);

        public virtual void OnLayout(RenderContext rc) { }
        public virtual string GetTooltip(Point p) { return null; }
        /// <summary>
        /// Index of the part under the point; the default of 0 treats the module as one part.
        /// </summary>
        public virtual int HoverPart(Point p) { return 0; }
        public virtual void OnClick(MouseEventArgs e, Point p) { }
        /// <summary>
        /// Returns true only when the module showed its own menu.
        /// </summary>
        public virtual bool OnRightClick(Control owner, Point p) { return false; }

        protected static void Open(ShellTarget target)
        {
            Open(target.Target, target.Arguments);
        }

        protected static void Open(string target, string arguments = null)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(target);
                psi.UseShellExecute = true;
                // Arguments are set only when they are not empty.
                if (!string.IsNullOrEmpty(arguments)) psi.Arguments = arguments;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log.Error("Nelze otevřít " + target, ex);
                MessageBox.Show("Nelze otevřít:\n" + target + "\n\n" + ex.Message, "StatBar",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
    }
}
