/*
 * Shows the quick-launch list from settings as a row of shell icons, one fixed-width slot per
 * entry, and turns clicks into launches. Draw records the current scale, so the hit tests that run
 * without a render context (tooltip, click, right-click, hover part) map a point to the same slot
 * that was painted. Menu actions change the shared settings list in place and raise Changed. An
 * empty list draws a plus sign, and clicking it raises AddRequested. Icons are loaded once per
 * path and kept until ClearIconCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StatBar.Modules
{
    internal sealed class QuickLaunchModule : Module
    {
        private readonly Settings settings;
        /// <summary>
        /// Keyed by path, ignoring case. A stored null means the path gave no icon, so it is not
        /// asked for again.
        /// </summary>
        private readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scale of the most recent Draw, used by hit tests that get no render context. It is 1
        /// until the first paint.
        /// </summary>
        private float lastScale = 1f;

        public event EventHandler Changed;
        public event EventHandler AddRequested;

        public QuickLaunchModule(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// This is the list held by settings, so reordering and removal here change the settings
        /// themselves.
        /// </summary>
        private List<QuickLaunchItem> Items
        {
            get { return settings.QuickLaunch; }
        }

        public override bool HighlightWhole
        {
            get { return false; }
        }

        public override void Update() { }

        /// <summary>
        /// A slot is a scaled 16-unit icon plus 10 units of spacing: at scale 1.5 that is 24 + 15 =
        /// 39 pixels.
        /// </summary>
        private static int Slot(RenderContext rc)
        {
            return rc.S(16f) + rc.S(10f);
        }

        /// <summary>
        /// The trailing 4-unit gap of the last slot is dropped, and an empty list still reserves
        /// one slot for the plus sign. At scale 1 with three items: 3 * 26 - 4 = 74.
        /// </summary>
        public override int Measure(RenderContext rc)
        {
            return Math.Max(1, Items.Count) * Slot(rc) - rc.S(4f);
        }

        /// <summary>
        /// Returns the slot under the point, or -1. It repeats Slot's rounding, so lastScale gives
        /// the same step Draw used. With an empty list index 0 stays valid, which lets the
        /// placeholder slot highlight and respond.
        /// </summary>
        private int IndexAt(Point p, RenderContext rc)
        {
            float scale = rc != null ? rc.Scale : lastScale;
            int step = (int)Math.Round(16f * scale) + (int)Math.Round(10f * scale);
            // Integer division of the offset: with a step of 26, an offset of 60 gives slot 2.
            int index = (p.X - Bounds.Left) / Math.Max(1, step);
            return index < 0 || index >= Math.Max(1, Items.Count) ? -1 : index;
        }

        public override void Draw(RenderContext rc)
        {
            // Must be set before any context-free hit test relies on lastScale.
            lastScale = rc.Scale;
            Graphics g = rc.Graphics;
            int slot = Slot(rc);
            int size = rc.S(16f);
            int hovered = Hover.HasValue ? IndexAt(Hover.Value, rc) : -1;

            // Empty list: a dimmed plus sign is centred in the single slot instead of icons.
            if (Items.Count == 0)
            {
                Rectangle plus = new Rectangle(Bounds.Left + (slot - rc.S(4f) - size) / 2,
                                               Bounds.Top + (Bounds.Height - size) / 2, size, size);
                if (hovered == 0) FillHover(rc, Bounds.Left, slot - rc.S(4f));
                using (Pen dim = new Pen(rc.Theme.Dim, Math.Max(1, rc.S(1.5f))))
                {
                    // Each arm reaches 5 scaled units from the centre of the icon square.
                    int mid = size / 2, arm = rc.S(5f);
                    g.DrawLine(dim, plus.Left + mid - arm, plus.Top + mid, plus.Left + mid + arm, plus.Top + mid);
                    g.DrawLine(dim, plus.Left + mid, plus.Top + mid - arm, plus.Left + mid, plus.Top + mid + arm);
                }
                return;
            }

            // Icons are scaled to the slot size, so bicubic interpolation is set for them. The old
            // mode is restored afterwards because the Graphics is shared with other modules.
            InterpolationMode oldMode = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            for (int i = 0; i < Items.Count; i++)
            {
                int x = Bounds.Left + i * slot;
                if (i == hovered) FillHover(rc, x, slot - rc.S(4f));
                // A null icon leaves the slot blank but still clickable.
                Bitmap icon = IconFor(Items[i].Path);
                if (icon != null)
                    g.DrawImage(icon, new Rectangle(x + (slot - rc.S(4f) - size) / 2,
                                                    Bounds.Top + (Bounds.Height - size) / 2, size, size));
            }
            g.InterpolationMode = oldMode;
        }

        /// <summary>
        /// The highlight covers the slot without its gap, inset 2 scaled units at top and bottom.
        /// </summary>
        private void FillHover(RenderContext rc, int x, int width)
        {
            using (SolidBrush b = new SolidBrush(rc.Theme.Hover))
                rc.Graphics.FillRectangle(b, new Rectangle(x, Bounds.Top + rc.S(2f), width, Bounds.Height - rc.S(4f)));
        }

        /// <summary>
        /// Runs without a render context, so it depends on lastScale from the last Draw.
        /// </summary>
        public override int HoverPart(Point p)
        {
            return IndexAt(p, null);
        }

        public override string GetTooltip(Point p)
        {
            if (Items.Count == 0)
                return "Rychlé spuštění je prázdné.\nKlepněte sem, nebo přetáhněte program či složku na lištu.";
            int i = IndexAt(p, null);
            // Rejects -1 and any slot past the last item.
            if (i < 0 || i >= Items.Count) return null;
            QuickLaunchItem item = Items[i];
            return item.DisplayName + "\n" + item.Path
                 + (string.IsNullOrEmpty(item.Arguments) ? "" : " " + item.Arguments)
                 + "\n\nPravým tlačítkem další možnosti.";
        }

        public override void OnClick(MouseEventArgs e, Point p)
        {
            // With no items the whole module works as an add button, and the host handles
            // AddRequested.
            if (Items.Count == 0)
            {
                if (AddRequested != null) AddRequested(this, EventArgs.Empty);
                return;
            }
            int i = IndexAt(p, null);
            if (i >= 0 && i < Items.Count) Launch(Items[i], false);
        }

        public override bool OnRightClick(Control owner, Point p)
        {
            int index = IndexAt(p, null);
            // Returns false when no item is hit, so the host can handle the click itself.
            if (Items.Count == 0 || index < 0 || index >= Items.Count) return false;
            QuickLaunchItem item = Items[index];

            // The handlers capture item and index as they were when the menu opened. The default
            // action is shown in bold.
            ContextMenuStrip menu = new ContextMenuStrip();
            // Disposing the menu leaves its items' fonts alone, so the bold one goes with it here.
            Font bold = new Font(menu.Font, FontStyle.Bold);
            menu.Disposed += delegate { bold.Dispose(); };
            menu.Items.Add("Spustit", null, delegate { Launch(item, false); }).Font = bold;
            // Running as administrator is offered only for existing files. Opening the location is
            // offered for existing files or folders.
            if (File.Exists(item.Path))
                menu.Items.Add("Spustit jako správce", null, delegate { Launch(item, true); });
            if (File.Exists(item.Path) || Directory.Exists(item.Path))
                menu.Items.Add("Otevřít umístění souboru", null,
                    delegate { Process.Start("explorer.exe", "/select,\"" + item.Path + "\""); });
            menu.Items.Add(new ToolStripSeparator());
            // The move entries are disabled at the ends, so index plus delta always stays inside
            // the list.
            menu.Items.Add("Posunout doleva", null, delegate { Move(index, -1); })
                .Enabled = index > 0;
            menu.Items.Add("Posunout doprava", null, delegate { Move(index, +1); })
                .Enabled = index < Items.Count - 1;
            menu.Items.Add("Odebrat z lišty", null, delegate
            {
                Items.Remove(item);
                if (Changed != null) Changed(this, EventArgs.Empty);
            });
            // Disposal is posted with BeginInvoke, so the menu is not disposed while its own
            // Closed event is still running.
            menu.Closed += delegate { owner.BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(owner, p);
            return true;
        }

        /// <summary>
        /// Relies on the menu's Enabled flags to keep index + delta in range.
        /// </summary>
        private void Move(int index, int delta)
        {
            QuickLaunchItem item = Items[index];
            Items.RemoveAt(index);
            Items.Insert(index + delta, item);
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts the item through the shell, so documents, folders and URLs open as well as
        /// programs. The working directory is set to the file's folder only for existing files.
        /// </summary>
        private static void Launch(QuickLaunchItem item, bool asAdmin)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(item.Path);
                psi.UseShellExecute = true;
                if (!string.IsNullOrEmpty(item.Arguments)) psi.Arguments = item.Arguments;
                if (asAdmin) psi.Verb = "runas";
                string dir = File.Exists(item.Path) ? Path.GetDirectoryName(item.Path) : null;
                if (!string.IsNullOrEmpty(dir)) psi.WorkingDirectory = dir;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown in a message box, and never thrown to the
                // caller.
                System.ComponentModel.Win32Exception win = ex as System.ComponentModel.Win32Exception;
                if (win != null && win.NativeErrorCode == 1223) return;   // Uživatel zrušil UAC dialog
                Log.Error("Nelze spustit " + item.Path, ex);
                MessageBox.Show("Nelze spustit:\n" + item.Path + "\n\n" + ex.Message, "StatBar",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Checks the cache first; on a miss, LoadShellIcon is called once for that path.
        /// </summary>
        private Bitmap IconFor(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Bitmap cached;
            if (icons.TryGetValue(path, out cached)) return cached;
            Bitmap icon = LoadShellIcon(path);
            icons[path] = icon;        // I chybějící soubor si pamatujeme, ať se neptáme pořád dokola
            return icon;
        }

        /// <summary>
        /// Disposes every cached bitmap, so bitmaps handed out earlier must not be used after this
        /// call. The next Draw loads them again.
        /// </summary>
        public void ClearIconCache()
        {
            foreach (Bitmap b in icons.Values) if (b != null) b.Dispose();
            icons.Clear();
        }

        /// <summary>
        /// Asks the shell for the icon of a path. If the path is neither a file nor a folder, the
        /// query goes by name only. A path containing "://" uses a name with the .url extension,
        /// and anything else uses its file name.
        /// </summary>
        internal static Bitmap LoadShellIcon(string path)
        {
            Native.SHFILEINFO info = new Native.SHFILEINFO();
            uint flags = 0x100;                                  // SHGFI_ICON
            string file = path;
            uint attributes = 0;
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                flags |= 0x10;       // Protokoly a odkazy bez souboru
                attributes = 0x80;
                file = path.Contains("://") ? "x.url" : Path.GetFileName(path);
            }
            // The return value is ignored; success is judged by whether hIcon was filled in.
            Native.SHGetFileInfo(file, attributes, ref info, (uint)Marshal.SizeOf(info), flags);
            if (info.hIcon == IntPtr.Zero) return null;
            // ToBitmap makes a new Bitmap, and finally destroys the native icon handle whether or
            // not the conversion succeeds. The caller owns only the Bitmap.
            try { using (Icon icon = Icon.FromHandle(info.hIcon)) return icon.ToBitmap(); }
            finally { Native.DestroyIcon(info.hIcon); }
        }
    }
}
