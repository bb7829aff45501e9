/*
 * Places a borderless TextBox, a real child control of the host, over the module's area and paints
 * a rounded frame behind it. Pressing Enter opens a URL built from the search template in
 * settings. OnLayout must run after Bounds is set to position and show the box. Draw paints only
 * the frame, coloured by the box's focus, and HookFocusRepaint lets the host repaint when focus
 * changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal sealed class SearchModule : Module
    {
        private readonly Settings settings;
        /// <summary>
        /// Added to the host's Controls collection and kept hidden until a layout gives it a
        /// non-empty area.
        /// </summary>
        private readonly TextBox box;
        private readonly Control host;

        public SearchModule(Settings settings, Control host)
        {
            this.settings = settings;
            this.host = host;
            box = new TextBox();
            box.BorderStyle = BorderStyle.None;
            box.Visible = false;
            box.TabStop = false;
            box.KeyDown += OnKeyDown;
            host.Controls.Add(box);
            // The message needs a window handle, so it is sent when the handle is created, and
            // again whenever the handle is recreated.
            box.HandleCreated += delegate { Native.SendMessage(box.Handle, 0x1501, (IntPtr)1, "Hledat na webu…"); };
        }

        public override bool AlignRight { get { return true; } }
        /// <summary>
        /// Not clickable as a module: mouse input goes straight to the text box.
        /// </summary>
        public override bool IsClickable { get { return false; } }
        public override void Update() { }

        public override int Measure(RenderContext rc)
        {
            return rc.S(220f);
        }

        public override void OnLayout(RenderContext rc)
        {
            // An empty or zero-width area hides the box, so it does not stay at an old position.
            if (Bounds.IsEmpty || Bounds.Width == 0) { box.Visible = false; return; }
            // The font is assigned only when it differs from the current one.
            if (!Equals(box.Font, rc.Font)) box.Font = rc.Font;
            box.BackColor = rc.Theme.InputBack;
            box.ForeColor = rc.Theme.Text;
            int pad = rc.S(8f);
            int height = box.PreferredHeight;
            // Inset 8 scaled units on each side and centred vertically, one pixel lower. With a
            // bar height of 30 and a box height of 20, the top offset is 5 + 1 = 6.
            box.Bounds = new Rectangle(Bounds.Left + pad,
                                       Bounds.Top + (Bounds.Height - height) / 2 + 1,
                                       Bounds.Width - 2 * pad, height);
            box.Visible = true;
        }

        public override void Draw(RenderContext rc)
        {
            // Inset 3 scaled units top and bottom. The border uses the accent colour while the box
            // has focus.
            Rectangle frame = Rectangle.FromLTRB(Bounds.Left, Bounds.Top + rc.S(3f),
                                                 Bounds.Right, Bounds.Bottom - rc.S(3f));
            Graphics g = rc.Graphics;
            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedRect(frame, rc.S(4f)))
            using (SolidBrush back = new SolidBrush(rc.Theme.InputBack))
            using (Pen border = new Pen(box.Focused ? rc.Theme.Accent : rc.Theme.Separator,
                                        Math.Max(1, rc.S(1f))))
            {
                g.FillPath(back, path);
                g.DrawPath(border, path);
            }
            g.SmoothingMode = oldMode;
        }

        /// <summary>
        /// Adds corner arcs clockwise from the top left. The right and bottom arcs are pulled in by
        /// one pixel, so the outline stays inside r. The diameter is at least 1, so a radius of 0
        /// still gives a valid arc.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            int d = Math.Max(1, radius * 2);
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, d, d, 180, 90);
            path.AddArc(r.Right - d - 1, r.Top, d, d, 270, 90);
            path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            path.AddArc(r.Left, r.Bottom - d - 1, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        public override string GetTooltip(Point p)
        {
            return "Napište hledaný výraz a stiskněte Enter.";
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Text that is empty or only whitespace is ignored. SuppressKeyPress keeps the handled
            // key from reaching the box.
            if (e.KeyCode == Keys.Return && box.Text.Trim().Length > 0)
            {
                e.SuppressKeyPress = true;
                string url = Calc.SearchUrl(settings.SearchUrl, box.Text);
                // The box is cleared before Open, so it is empty even if opening fails and a
                // message box appears.
                box.Clear();
                Open(url);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                box.Clear();
                // Clearing the form's active control takes focus from the box, and the focus
                // handlers then repaint the frame.
                Form form = host.FindForm();
                if (form != null) form.ActiveControl = null;
            }
        }

        /// <summary>
        /// Each call adds another pair of handlers.
        /// </summary>
        public void HookFocusRepaint(Action repaint)
        {
            box.GotFocus += delegate { repaint(); };
            box.LostFocus += delegate { repaint(); };
        }
    }
}
