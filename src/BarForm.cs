/*
 * Runs a borderless, topmost tool window that registers as an app bar on one edge of a chosen
 * monitor. It shows a row of modules, placing the left-aligned ones first and then the
 * right-aligned ones, and each module measures and draws itself. A one-second timer updates every
 * module, rescans the drives every fifth tick, lays the bar out again because widths follow the
 * values, and refreshes any open tooltip. Mouse input is mapped to a module to drive hover
 * highlighting, delayed tooltips, clicks and the context menu. Display, DPI, theme and settings
 * changes all end in DockToEdge or Relayout, and settings are saved to settingsPath before each
 * re-layout.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using StatBar.Modules;

namespace StatBar
{
    internal sealed class BarForm : Form
    {
        /// <summary>
        /// Sizes in 96-DPI pixels, scaled through S(); at 144 DPI the bar height 26 becomes 39 and
        /// the gap 16 becomes 24.
        /// </summary>
        private const int BaseHeight = 26;
        private const int BaseGap = 16;
        /// <summary>
        /// Window messages that WndProc handles itself, after the app bar has had the first chance
        /// to consume a message.
        /// </summary>
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_DPICHANGED = 0x02E0;

        private readonly string settingsPath;
        private readonly Settings settings;
        /// <summary>
        /// Drives all module updates; it is started only in OnLoad, after the first dock, so every
        /// tick has a handle to lay out against.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly ToolTip tip = new ToolTip { ShowAlways = true };
        /// <summary>
        /// Restarted whenever the hovered module or part changes; its tick stops the timer and then
        /// shows the bubble, so each wait fires only once.
        /// </summary>
        private readonly System.Windows.Forms.Timer tipDelay = new System.Windows.Forms.Timer { Interval = 450 };
        /// <summary>
        /// Keyed by type name, so all DiskModule instances share one entry: after one disk module
        /// fails, failures from the other disks are not logged.
        /// </summary>
        private readonly HashSet<string> failedModules = new HashSet<string>(); // moduly, které už jednou spadly; chyba se hlásí jen jednou
        /// <summary>
        /// Replaced as a whole in RefreshDisks, and only when the list of drive roots changes or a
        /// rebuild is forced.
        /// </summary>
        private List<DiskModule> disks = new List<DiskModule>();
        private AppBar appBar;
        private QuickLaunchModule quickLaunch;
        private CpuModule cpu;
        private MemoryModule memory;
        private NetworkModule network;
        private UptimeModule uptime;
        private BatteryModule battery;
        private SearchModule search;
        private ClockModule clock;
        private Theme theme;
        private Font font;
        /// <summary>
        /// Stays at 96 (scale 1.0) until DockToEdge reads the DPI of the target monitor.
        /// </summary>
        private int dpi = 96;
        /// <summary>
        /// Re-entrancy guard, because docking moves the window and the app bar can raise events
        /// that call DockToEdge again.
        /// </summary>
        private bool docking;
        /// <summary>
        /// Set from the app bar's FullScreenChanged event; it chooses HWND_BOTTOM or HWND_TOPMOST
        /// in both DockToEdge and ApplyZOrder.
        /// </summary>
        private bool fullScreenAppOpen;
        private Module hovered;            // modul pod kurzorem; kreslí se zvýraznění na celou šířku
        private object tipKey;             // {modul, jeho oddíl} – bublina se ukáže až po krátké prodlevě
        private string tipText;            // zobrazený text bubliny; porovnává se s živou hodnotou pod kurzorem
        /// <summary>
        /// Where the bubble first appeared; RefreshTip shows updated text at this point, so the
        /// bubble does not follow later mouse moves.
        /// </summary>
        private Point tipPoint;
        /// <summary>
        /// Last cursor position, kept for the timers that show and refresh tooltips, since they
        /// fire without a mouse event.
        /// </summary>
        private Point mouse;
        /// <summary>
        /// Counts timer ticks; OnTick uses only its remainder modulo 5.
        /// </summary>
        private int ticks;
        private SettingsForm settingsForm;

        /// <summary>
        /// Points to the most recently constructed bar.
        /// </summary>
        public static BarForm Current { get; private set; }

        public BarForm(string settingsPath, Settings settings)
        {
            Current = this;
            this.settingsPath = settingsPath;
            this.settings = settings;

            Text = "StatBar";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            AllowDrop = true;
            ControlBox = false;
            MinimizeBox = MaximizeBox = false;
            // Automatic scaling is turned off; every size goes through UiScale and S() instead.
            AutoScaleMode = AutoScaleMode.None;
            // Together with the empty OnPaintBackground, these styles make OnPaint clear and draw
            // the whole bar in one double-buffered pass.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            theme = Theme.Create(settings.Theme);
            BackColor = theme.Back;
            UpdateFont();
            // RefreshDisks inside CreateModules calls Relayout, which returns at once here because
            // no handle exists yet; the first real layout comes from DockToEdge in OnLoad.
            CreateModules();

            timer.Tick += delegate { OnTick(); };
            tipDelay.Tick += delegate { tipDelay.Stop(); ShowTip(); };
            // SystemEvents are static, so these subscriptions hold the form until OnFormClosed
            // removes them; the handlers go through RunOnUi because they may be raised off the UI
            // thread.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= Native.WS_EX_TOOLWINDOW;     // nezobrazuje se v Alt+Tab
                // Clears the app-window style that would otherwise give the bar a taskbar button.
                cp.ExStyle &= ~Native.WS_EX_APPWINDOW;
                return cp;
            }
        }

        // ------------------------------------------------------------- moduly

        private void CreateModules()
        {
            // Quick-launch edits save the settings and re-lay out the bar; an add request opens
            // the file dialog.
            quickLaunch = new QuickLaunchModule(settings);
            quickLaunch.Changed += delegate { SaveAndRefresh(); };
            quickLaunch.AddRequested += delegate { AddQuickLaunchItem(); };
            // The CPU and clock modules get lambdas rather than values, so they read the live
            // settings object; OpenSettings copies new values into that same object, and the
            // modules see the change without being recreated.
            cpu = new CpuModule(() => settings.ShowCpuGraph);
            memory = new MemoryModule();
            network = new NetworkModule();
            uptime = new UptimeModule();
            battery = new BatteryModule();
            search = new SearchModule(settings, this);
            // Lets the search module repaint the bar when its focus changes.
            search.HookFocusRepaint(Invalidate);
            clock = new ClockModule(() => settings.ShowSeconds);
            // The forced refresh builds the disk modules even if the root list matches the current
            // one.
            RefreshDisks(force: true);
        }

        /// <summary>
        /// Yields the visible modules in display order; Relayout splits them by AlignRight and
        /// keeps this order within each side. The battery appears only when it reports IsAvailable.
        /// </summary>
        private IEnumerable<Module> ActiveModules()
        {
            if (settings.ShowQuickLaunch) yield return quickLaunch;
            if (settings.ShowCpu) yield return cpu;
            if (settings.ShowMemory) yield return memory;
            if (settings.ShowDisks)
                foreach (DiskModule d in disks) yield return d;
            if (settings.ShowNetwork) yield return network;
            if (settings.ShowUptime) yield return uptime;
            if (settings.ShowBattery && battery.IsAvailable) yield return battery;
            if (settings.ShowSearch) yield return search;
            if (settings.ShowClock) yield return clock;
        }

        /// <summary>
        /// Includes hidden modules, so they keep updating on each tick and get their Bounds reset
        /// in Relayout.
        /// </summary>
        private IEnumerable<Module> AllModules()
        {
            yield return quickLaunch;
            yield return cpu;
            yield return memory;
            foreach (DiskModule d in disks) yield return d;
            yield return network;
            yield return uptime;
            yield return battery;
            yield return search;
            yield return clock;
        }

        private void RefreshDisks(bool force = false)
        {
            DriveInfo[] drives;
            try
            {
                // Fixed drives are always listed and removable drives only when that setting is
                // on; && binds tighter than ||.
                drives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed || settings.ShowRemovableDisks && d.DriveType == DriveType.Removable)
                    .Where(d =>
                    {
                        // Reading IsReady can throw for some drives; such a drive counts as not
                        // ready and is left out.
                        try { return d.IsReady; }
                        catch { return false; }
                    })
                    .ToArray();
            }
            catch (IOException)
            {
                return; // disk zrovna není dostupný, zkusí se to znovu při dalším obnovení
            }
            var names = drives.Select(d => d.Name).ToList();
            // Unless forced, an identical root list in the same order keeps the existing
            // DiskModule instances and their state. Plugging in a removable drive while those are
            // shown changes the list and rebuilds every disk module.
            if (!force && names.SequenceEqual(disks.Select(d => d.Root))) return;
            disks = drives.Select(d => new DiskModule(d)).ToList();
            Relayout();
        }

        // ------------------------------------------------------------ rozměry

        private float UiScale { get { return dpi / 96f; } }
        /// <summary>
        /// Rounds the scaled value; at 144 DPI, S(6) = 9 and S(26) = 39.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * UiScale); }

        private RenderContext Context(Graphics g)
        {
            // Background starts as the theme background; OnPaint switches it to the hover colour
            // for a highlighted module.
            return new RenderContext { Graphics = g, Font = font, Theme = theme, Scale = UiScale, BarHeight = ClientSize.Height, Background = theme.Back };
        }

        private void UpdateFont()
        {
            Font old = font;
            // The size is in pixels scaled by the bar's own DPI: 12 px at 96 DPI and 18 px at 144
            // DPI. The old font is disposed only after the new one has replaced it.
            font = new Font("Segoe UI", 12f * UiScale, FontStyle.Regular, GraphicsUnit.Pixel);
            if (old != null) old.Dispose();
        }

        private void Relayout()
        {
            // Before the handle exists there is no Graphics to measure with.
            if (!IsHandleCreated) return;
            List<Module> mods = ActiveModules().ToList();
            using (Graphics g = CreateGraphics())
            {
                RenderContext rc = Context(g);
                List<Module> leftM = mods.Where(m => !m.AlignRight).ToList();
                List<Module> rightM = mods.Where(m => m.AlignRight).ToList();
                // A module whose Measure throws gets width 0, so it ends up with empty bounds and
                // stays hidden.
                Func<Module, int> measure = m =>
                {
                    try { return m.Measure(rc); }
                    catch (Exception ex) { ReportOnce(m, ex); return 0; }
                };
                // slots[i] is read for placed[i], which is the left modules followed by the right
                // ones, so the widths must be passed in that same order.
                List<Slot> slots = Calc.Arrange(ClientSize.Width, leftM.Select(measure).ToList(), rightM.Select(measure).ToList(), S(BaseGap));
                List<Module> placed = leftM.Concat(rightM).ToList();
                // Every module is reset first, so one just turned off keeps no stale bounds that
                // ModuleAt or OnPaint could use.
                foreach (Module m in AllModules()) m.Bounds = Rectangle.Empty;
                for (int i = 0; i < placed.Count; i++)
                {
                    Module m = placed[i];
                    // A slot of zero or negative width gives empty bounds; painting and
                    // hit-testing skip modules with width 0.
                    m.Bounds = slots[i].Width <= 0 ? Rectangle.Empty
                        : new Rectangle(slots[i].X, 0, slots[i].Width, ClientSize.Height);
                }
                // OnLayout runs for every module, hidden ones included, with their empty Bounds.
                foreach (Module m in AllModules())
                {
                    try { m.OnLayout(rc); }
                    catch (Exception ex) { ReportOnce(m, ex); }
                }
            }
            Invalidate();
        }

        private void ReportOnce(Module m, Exception ex)
        {
            // HashSet.Add returns false for a name already present, so only the first error of
            // each module type is logged.
            if (failedModules.Add(m.GetType().Name))
                Log.Error("Chyba modulu " + m.GetType().Name, ex);
        }

        // --------------------------------------------------- umístění a pozice

        private Screen TargetScreen
        {
            // The monitor is stored by device name; if no screen has that name, the bar goes to
            // the primary screen.
            get { return Screen.AllScreens.FirstOrDefault(s => s.DeviceName == settings.Monitor) ?? Screen.PrimaryScreen; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Created in OnLoad because the app bar works with the window handle.
            appBar = new AppBar(this);
            appBar.PositionChanged += delegate { DockToEdge(); };
            appBar.ShellRestarted += delegate { DockToEdge(); };          // po restartu Exploreru je potřeba lištu znovu registrovat
            appBar.FullScreenChanged += full =>
            {
                fullScreenAppOpen = full;
                ApplyZOrder();
            };
            // The first dock sets the size, DPI and layout; the timer starts only after it.
            DockToEdge();
            timer.Start();
        }

        private void DockToEdge()
        {
            // A null appBar means OnLoad has not run yet.
            if (docking || appBar == null || IsDisposed) return;
            docking = true;
            try
            {
                Screen screen = TargetScreen;
                // DPI is read per monitor; when it changes, the font is rebuilt and the
                // quick-launch icon cache is cleared so the icons are redrawn at the new scale.
                int newDpi = Native.DpiForScreen(screen.Bounds);
                if (newDpi != dpi) { dpi = newDpi; UpdateFont(); quickLaunch.ClearIconCache(); }
                // The app bar receives the monitor bounds, the edge and the scaled height, and
                // returns the rectangle where the window is placed.
                Rectangle bounds = appBar.Dock(screen.Bounds, settings.Edge, S(BaseHeight));
                // The z-order here follows fullScreenAppOpen, so re-docking while a full-screen
                // app runs does not bring the bar back on top.
                Native.SetWindowPos(Handle, fullScreenAppOpen ? Native.HWND_BOTTOM : Native.HWND_TOPMOST,
                                    bounds.X, bounds.Y, bounds.Width, bounds.Height,
                                    Native.SWP_NOACTIVATE);
                Relayout();
            }
            finally
            {
                // The finally block releases the guard even if docking throws, so later docks are
                // not blocked for good.
                docking = false;
            }
        }

        // Když běží aplikace přes celou obrazovku, lišta přestává být „topmost“ a odsune se dospod;
        // po jejím ukončení se hned vrátí nahoru.
        private void ApplyZOrder()
        {
            // Clears the topmost flag first and then moves the window to the bottom of the
            // z-order, without moving, resizing or activating it.
            if (fullScreenAppOpen)
            {
                Native.SetWindowPos(Handle, Native.HWND_NOTOPMOST, 0, 0, 0, 0,
                                    Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
                Native.SetWindowPos(Handle, Native.HWND_BOTTOM, 0, 0, 0, 0,
                                    Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
            }
            else
            {
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                                    Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // A message consumed by the app bar goes no further.
            if (appBar != null && appBar.ProcessMessage(ref m)) return;
            switch (m.Msg)
            {
                case WM_DISPLAYCHANGE:
                    // Docking is deferred until this message has been handled; the message still
                    // reaches base.WndProc through the break.
                    BeginInvoke(new Action(DockToEdge));
                    break;
                case WM_DPICHANGED:
                    // This message is handled entirely here, with result zero and no base
                    // processing; the bar is re-docked at the new DPI afterwards.
                    m.Result = IntPtr.Zero;
                    BeginInvoke(new Action(DockToEdge));
                    return;
            }
            base.WndProc(ref m);
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Marshals the re-dock onto the UI thread if needed.
            RunOnUi(DockToEdge);
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only these categories rebuild the theme; Locale is included so ApplyTheme can
            // refresh the cached culture data.
            if (e.Category == UserPreferenceCategory.General
                || e.Category == UserPreferenceCategory.Color
                || e.Category == UserPreferenceCategory.VisualStyle
                || e.Category == UserPreferenceCategory.Locale)
                RunOnUi(ApplyTheme);
        }

        private void RunOnUi(Action action)
        {
            // Events arriving before the handle exists or after disposal are dropped, because
            // BeginInvoke needs a live handle.
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        private void ApplyTheme()
        {
            theme = Theme.Create(settings.Theme);
            BackColor = theme.Back;
            // Clears cached culture data so later formatting uses the changed regional settings.
            CultureInfo.CurrentCulture.ClearCachedData();
            Relayout();
        }

        // ---------------------------------------------------------- měření běhu

        private void OnTick()
        {
            ticks++;
            foreach (Module m in AllModules())
                try { m.Update(); }
                catch (Exception ex) { ReportOnce(m, ex); }
            // With the 1000 ms interval, drives are rescanned about every five seconds.
            if (ticks % 5 == 0) RefreshDisks();
            Relayout();           // šířky modulů závisí na hodnotách
            // Runs after Update, so an open bubble shows the new value.
            RefreshTip();
        }

        // ---------------------------------------------------------- vykreslení

        protected override void OnPaintBackground(PaintEventArgs e) { /* vše maluje OnPaint */ }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears the whole bar, because OnPaintBackground paints nothing.
            g.Clear(theme.Back);
            RenderContext rc = Context(g);
            using (Pen sep = new Pen(theme.Separator, 1f))
            {
                // jemná dělicí čára u hrany lišty, která sousedí s pracovní plochou
                int line = settings.Edge == BarEdge.Top ? ClientSize.Height - 1 : 0;
                // With the bar at the top, a 26 px bar gets its line at y = 25; at the bottom edge
                // the line is at y = 0.
                g.DrawLine(sep, 0, line, ClientSize.Width, line);
                Module prev = null;
                foreach (Module m in ActiveModules().Where(x => x.Bounds.Width > 0))
                {
                    // Separators are drawn only between neighbours on the same side, so there is
                    // no line between the last left module and the first right one.
                    if (prev != null && prev.AlignRight == m.AlignRight)
                    {
                        // Centres the separator in the gap; with prev.Right = 100 and m.Left = 116
                        // it lands at x = 108.
                        int mid = prev.Bounds.Right + (m.Bounds.Left - prev.Bounds.Right) / 2;
                        g.DrawLine(sep, mid, S(6), mid, ClientSize.Height - S(6));
                    }
                    prev = m;
                    // Reset for each module, so only the highlighted one draws on the hover
                    // colour.
                    rc.Background = theme.Back;
                    // The highlight reaches S(6) past the module on each side and is inset S(2)
                    // from the top and bottom.
                    if (m == hovered && m.IsClickable && m.HighlightWhole)
                    {
                        var rect = Rectangle.FromLTRB(m.Bounds.Left - S(6), S(2), m.Bounds.Right + S(6), ClientSize.Height - S(2));
                        using (SolidBrush b = new SolidBrush(theme.Hover)) g.FillRectangle(b, rect);
                        rc.Background = theme.Hover;
                    }
                    // Saving and restoring the state keeps one module's transforms or clipping
                    // from reaching the next; the finally block restores it even after an
                    // exception.
                    GraphicsState st = g.Save();
                    try { m.Draw(rc); }
                    catch (Exception ex) { ReportOnce(m, ex); }
                    finally { g.Restore(st); }
                }
            }
        }

        // ------------------------------------------------------ kurzorové akce

        // Kurzorová oblast patří modulu nejen šířkou jeho bounds, ale i půlkou mezery na každou
        // ze dvou stran, aby mezi moduly nezůstávala mrtvá místa.
        private Module ModuleAt(Point p)
        {
            // At 96 DPI, half = 8, so a module spanning 100–150 is hit for x from 92 to 157; the
            // next module, starting at 166, takes over from 158.
            int half = S(BaseGap) / 2;
            return ActiveModules().FirstOrDefault(m => m.Bounds.Width > 0 && p.X >= m.Bounds.Left - half && p.X < m.Bounds.Right + half);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Module m = ModuleAt(e.Location);
            // The module just left stops drawing its hover.
            if (hovered != null && hovered != m) hovered.Hover = null;
            if (m != null) m.Hover = e.Location;
            // Repaints when the hovered module changes, and on every move over a module without
            // whole-width highlighting, because that module draws per-part hover from its Hover
            // point.
            if (m != hovered || m != null && !m.HighlightWhole)
            {
                hovered = m;
                Invalidate();
            }
            Cursor = m != null && m.IsClickable ? Cursors.Hand : Cursors.Default;
            mouse = e.Location;
            // Klíč zahrnuje i oddíl (pozici v rámci modulu): kvůli němu se bublina obnovuje,
            // i když kurzor zůstal v témže modulu, ale ukazuje na jiný prvek.
            object key = m == null ? null : Tuple.Create(m, m.HoverPart(e.Location));
            // Tuple equality compares both parts by value, so moving within the same part leaves
            // the pending or shown bubble alone.
            if (!Equals(key, tipKey))
            {
                HideTip();
                tipKey = key;
                // A null key means the cursor is over no module; no delay starts and the bubble
                // stays hidden.
                if (key != null) tipDelay.Start();   // jiný modul nebo jiný oddíl: prodleva se počítá znovu
            }
        }

        private string TooltipFor(Module m)
        {
            // Uses the last stored cursor position, because this runs from timers as well.
            try { return m == null ? null : m.GetTooltip(mouse); }
            catch (Exception ex) { ReportOnce(m, ex); return null; }
        }

        private void ShowTip()
        {
            string text = TooltipFor(hovered);
            // With no text, tipText stays null, so RefreshTip also does nothing until a bubble is
            // really shown.
            if (String.IsNullOrEmpty(text)) return;
            // The bubble goes below a top bar, and above a bottom bar at a negative offset of the
            // text height plus S(14).
            int y = settings.Edge == BarEdge.Top
                ? ClientSize.Height + S(4)
                : -TextRenderer.MeasureText(text, SystemFonts.StatusFont).Height - S(14);
            // Starts S(8) left of the cursor, clamped to the bar's left edge.
            tipPoint = new Point(Math.Max(0, mouse.X - S(8)), y);
            tipText = text;
            tip.Show(text, this, tipPoint);
        }

        private void RefreshTip()
        {
            // Acts only while a bubble is shown.
            if (tipText == null || hovered == null) return;
            string text = TooltipFor(hovered);
            if (String.IsNullOrEmpty(text)) { HideTip(); return; }
            // Unchanged text leaves the bubble as it is; new text is shown at the original
            // tipPoint.
            if (text == tipText) return;
            tipText = text;
            tip.Show(text, this, tipPoint);
        }

        private void HideTip()
        {
            tipDelay.Stop();
            // Hides the bubble only if one is shown; the pending delay is always stopped.
            if (tipText != null) tip.Hide(this);
            tipText = null;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hovered != null) hovered.Hover = null;
            hovered = null;
            // Clearing the key makes re-entering the same module start a new delay.
            tipKey = null;
            HideTip();
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Module m = ModuleAt(e.Location);
            // The bubble is closed before any click action, which may open a dialog or a menu.
            HideTip();
            try
            {
                // Left clicks go only to a module; a right click shows the bar menu unless the
                // module's OnRightClick returns true.
                if (e.Button == MouseButtons.Left && m != null)
                    m.OnClick(e, e.Location);
                else if (e.Button == MouseButtons.Right)
                {
                    // Modul může mít vlastní nabídku; jinak se ukáže nabídka lišty.
                    if (m == null || !m.OnRightClick(this, e.Location))
                        ShowMenu(e.Location);
                }
            }
            catch (Exception ex) { Log.Error("Chyba při klepnutí", ex); }
        }

        // ------------------------------------------------------ drop souborů

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Only file drops are accepted, shown as a link.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // Other data gives null through the as cast, and nothing is added.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddQuickLaunchPaths(paths);
        }

        private void AddQuickLaunchPaths(IEnumerable<string> paths)
        {
            // Matching ignores case; each path is added before the next is checked, so duplicates
            // within one drop are skipped too.
            foreach (string path in paths)
                if (!settings.QuickLaunch.Any(i => String.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                    settings.QuickLaunch.Add(new QuickLaunchItem { Path = path });
            // Quick launch is switched on, so the added items appear even if the module was
            // hidden.
            settings.ShowQuickLaunch = true;
            SaveAndRefresh();
        }

        private void AddQuickLaunchItem()
        {
            // A modal, multi-select dialog owned by the bar.
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Přidat do Rychlého spuštění",
                Filter = "Programy a zástupci|*.exe;*.lnk;*.bat;*.cmd;*.url;*.msc|Všechny soubory|*.*",
                Multiselect = true,
                DereferenceLinks = false    // zástupci zůstávají zástupci, ne svým cílem
            })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    AddQuickLaunchPaths(dlg.FileNames);
        }

        // ------------------------------------------------------------ nabídka

        private void ShowMenu(Point p)
        {
            // A new menu is built on every right click; its Closed handler disposes it once the
            // click has been processed.
            ContextMenuStrip menu = new ContextMenuStrip();
            // Disposing the menu leaves its items' fonts alone, so the bold one goes with it here.
            Font bold = new Font(menu.Font, FontStyle.Bold);
            menu.Disposed += delegate { bold.Dispose(); };
            menu.Items.Add("Nastavení…", null, delegate { OpenSettings(); }).Font = bold;
            menu.Items.Add("Přidat do Rychlého spuštění…", null, delegate { AddQuickLaunchItem(); });

            ToolStripMenuItem edgeItem = new ToolStripMenuItem("Umístění");
            edgeItem.DropDownItems.Add(new ToolStripMenuItem("Nahoře", null, delegate { SetEdge(BarEdge.Top); }) { Checked = settings.Edge == BarEdge.Top });
            edgeItem.DropDownItems.Add(new ToolStripMenuItem("Dole", null, delegate { SetEdge(BarEdge.Bottom); }) { Checked = settings.Edge == BarEdge.Bottom });
            // The monitor choices are listed only when more than one screen exists.
            if (Screen.AllScreens.Length > 1)
            {
                edgeItem.DropDownItems.Add(new ToolStripSeparator());
                Screen active = TargetScreen;
                int i = 1;
                foreach (Screen scr in Screen.AllScreens)
                {
                    // Copied into a per-iteration local, so each item's delegate captures its own
                    // screen.
                    Screen target = scr;
                    // Numbers the screens from 1 in AllScreens order, for example "Monitor 2
                    // (1920×1080)", with a suffix on the primary one.
                    string label = String.Format("Monitor {0} ({1}×{2}){3}", i++, scr.Bounds.Width, scr.Bounds.Height, scr.Primary ? " – hlavní" : "");
                    edgeItem.DropDownItems.Add(new ToolStripMenuItem(label, null, delegate
                    {
                        settings.Monitor = target.Primary ? "" : target.DeviceName;
                        // Saves the choice first, then docks on the newly chosen monitor.
                        SaveAndRefresh(); DockToEdge();
                    }) { Checked = scr.DeviceName == active.DeviceName });
                }
            }
            menu.Items.Add(edgeItem);
            // Toggles against the auto-start state read at the time of the click.
            menu.Items.Add(new ToolStripMenuItem("Spouštět s Windows", null, delegate { AutoStart.Set(!AutoStart.IsEnabled); }) { Checked = AutoStart.IsEnabled });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Správce úloh", null, delegate { Process.Start("taskmgr.exe"); });
            menu.Items.Add("O programu StatBar", null, delegate { ShowAbout(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Ukončit", null, delegate { Close(); });
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };  // až po doběhu kliknutí
            menu.Show(this, p);
        }

        private void SetEdge(BarEdge edge)
        {
            settings.Edge = edge;
            SaveAndRefresh();
            // Saves the edge, then re-docks so the window moves.
            DockToEdge();
        }

        private void ShowAbout()
        {
            // Shows major.minor.build from the assembly version, along with the settings file
            // path.
            Version v = typeof(BarForm).Assembly.GetName().Version;
            MessageBox.Show(this, String.Format("StatBar {0}.{1}.{2}\n\n", v.Major, v.Minor, v.Build)
                + "Systémová stavová lišta pro Windows 7 až 11.\n"
                + "Nová implementace původního StatBaru (© 2000–2003 Jan Novotný).\n\n"
                + "Nastavení: " + settingsPath,
                "O programu StatBar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenSettings()
        {
            // Only one settings window at a time; asking again activates the open one.
            if (settingsForm != null && !settingsForm.IsDisposed) { settingsForm.Activate(); return; }

            // The dialog edits a clone and is shown modeless, so the live settings change only
            // when it closes with OK.
            settingsForm = new SettingsForm(settings.Clone(), AutoStart.IsEnabled);
            settingsForm.FormClosed += delegate
            {
                SettingsForm f = settingsForm;
                settingsForm = null;
                if (f.DialogResult != DialogResult.OK) return;
                // Copies into the existing object rather than replacing it, so the lambdas held by
                // the modules see the new values.
                settings.CopyFrom(f.Result);
                AutoStart.Set(f.StartWithWindows);
                theme = Theme.Create(settings.Theme);
                BackColor = theme.Back;
                quickLaunch.ClearIconCache();
                SaveAndRefresh();
                // Forced, so the disk modules are rebuilt with the new settings even if the drive
                // list is unchanged.
                RefreshDisks(force: true);
                // The edge, monitor or theme may have changed, so the bar is docked and laid out
                // again.
                DockToEdge();
                f.Dispose();
            };
            settingsForm.Show(this);
        }

        private void SaveAndRefresh()
        {
            // Saved before the re-layout, so the file matches what the bar shows.
            settings.Save(settingsPath);
            Relayout();
        }

        // ------------------------------------------------------------- úklid

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first, so no tick runs while the bar is being torn down.
            timer.Stop();
            if (appBar != null) appBar.Unregister();
            // Unsubscribing lets the static events release the form, and their handlers no longer
            // run for a closed bar.
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            base.OnFormClosed(e);
        }

        // Záchranné odregistrování lišty pro případ, kdy okno nedojde až do OnFormClosed.
        public void EmergencyUnregister()
        {
            // Any exception during this unregister is swallowed.
            try { if (appBar != null) appBar.Unregister(); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                tip.Dispose();
                tipDelay.Dispose();
                // The icon cache is cleared, and the app bar is disposed as well.
                if (quickLaunch != null) quickLaunch.ClearIconCache();
                if (appBar != null) appBar.Dispose();   // pro případ, že OnFormClosed nedoběhl
            }
            base.Dispose(disposing);
            // The search box lays itself out with this font while the base class disposes it.
            if (disposing && font != null) font.Dispose();
        }
    }
}
