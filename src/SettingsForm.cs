/*
 * Builds a modal settings dialog around one Settings object and writes the user's choices back
 * into it. The constructor lays out check boxes, combo boxes and a quick-launch list from the
 * current values. Each check box writes straight into Settings as it is toggled. Edge, monitor,
 * colors, search engine and the quick-launch order are copied in only by Apply, when OK is
 * pressed. The caller reads Result and StartWithWindows after the dialog closes; until then the
 * list buttons act only on the ListBox.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace StatBar
{
    /// <summary>
    /// Every group, grid, check box, combo and button is made by the small static factory methods
    /// at the end of the class, which fix their sizes, margins and event wiring.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Holds the Settings given to the constructor; the check box callbacks and Apply both
        /// write into it.
        /// </summary>
        public Settings Result { get; }

        private readonly CheckBox startWithWindows;

        /// <summary>
        /// Read by the caller after the dialog closes; the form itself does nothing else with the
        /// autostart choice.
        /// </summary>
        public bool StartWithWindows { get { return startWithWindows.Checked; } }

        /// <summary>
        /// Only these controls are kept as fields because Apply reads them later; the check boxes
        /// reach Settings through their own callbacks.
        /// </summary>
        private readonly ComboBox edge, monitor, theme, engine;
        private readonly ListBox quickList;

        /// <summary>
        /// autoStart only seeds the startup check box. The layout is a two-column table: display
        /// options on the left; appearance, search and autostart on the right; the quick-launch
        /// group and the dialog buttons span both columns below.
        /// </summary>
        public SettingsForm(Settings settings, bool autoStart)
        {
            Result = settings;
            Text = "StatBar – nastavení";
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);
            // Any failure while extracting the executable's icon is ignored, and the form keeps
            // its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Layout is suspended while the whole control tree is built and resumed with a forced
            // layout at the end, so auto-sizing runs over the finished tree.
            SuspendLayout();
            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // --- Co zobrazovat ---
            var show = Group("Zobrazit na liště");
            var showList = Flow();
            showList.Controls.Add(Check("Rychlé spuštění", settings.ShowQuickLaunch, v => settings.ShowQuickLaunch = v));
            showList.Controls.Add(Check("Procesor (CPU)", settings.ShowCpu, v => settings.ShowCpu = v));
            // The indent flag shifts a sub-option 20 pixels right of its parent; the sub-option is
            // still stored on its own even when the parent is unchecked.
            showList.Controls.Add(Check("graf vytížení procesoru", settings.ShowCpuGraph, v => settings.ShowCpuGraph = v, indent: true));
            showList.Controls.Add(Check("Paměť (RAM)", settings.ShowMemory, v => settings.ShowMemory = v));
            showList.Controls.Add(Check("Volné místo na discích", settings.ShowDisks, v => settings.ShowDisks = v));
            showList.Controls.Add(Check("včetně vyměnitelných disků", settings.ShowRemovableDisks, v => settings.ShowRemovableDisks = v, indent: true));
            showList.Controls.Add(Check("Síť (stahování / odesílání)", settings.ShowNetwork, v => settings.ShowNetwork = v));
            showList.Controls.Add(Check("Doba běhu počítače", settings.ShowUptime, v => settings.ShowUptime = v));
            showList.Controls.Add(Check("Baterie (jen notebooky)", settings.ShowBattery, v => settings.ShowBattery = v));
            showList.Controls.Add(Check("Vyhledávací pole", settings.ShowSearch, v => settings.ShowSearch = v));
            showList.Controls.Add(Check("Datum a čas", settings.ShowClock, v => settings.ShowClock = v));
            showList.Controls.Add(Check("se sekundami", settings.ShowSeconds, v => settings.ShowSeconds = v, indent: true));
            show.Controls.Add(showList);
            root.Controls.Add(show, 0, 0);

            // --- Vzhled ---
            var right = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
            var appearance = Group("Vzhled a umístění");
            var grid = Grid();
            // Index 1 means bottom, and any other edge value shows index 0 (top); Apply uses the
            // same mapping in reverse.
            edge = Combo(new[] { "Nahoře", "Dole" }, settings.Edge == BarEdge.Bottom ? 1 : 0);
            grid.Controls.Add(Label("Okraj obrazovky:"), 0, 0);
            grid.Controls.Add(edge, 1, 0);

            var screens = Screen.AllScreens;
            // Item 0 is the main-monitor entry and item i+1 is screen i, so list positions are
            // offset by one from Screen.AllScreens.
            monitor = Combo(new[] { "Hlavní monitor" }.Concat(
                screens.Select((s, i) => string.Format("Monitor {0} ({1}×{2})", i + 1, s.Bounds.Width, s.Bounds.Height))).ToArray(), 0);
            // Monitors are matched by device name. A name found at screen index 1 selects entry 2,
            // while a name matching no connected screen gives -1 and selects the main-monitor
            // entry.
            int monIndex = Array.FindIndex(screens, s => s.DeviceName == settings.Monitor);
            monitor.SelectedIndex = monIndex >= 0 ? monIndex + 1 : 0;
            grid.Controls.Add(Label("Monitor:"), 0, 1);
            grid.Controls.Add(monitor, 1, 1);

            // The ThemeMode value is used directly as the index, so the enum order must match the
            // three captions; Combo clamps out-of-range values into 0..2.
            theme = Combo(new[] { "Podle Windows", "Světlý", "Tmavý" }, (int)settings.Theme);
            grid.Controls.Add(Label("Barvy:"), 0, 2);
            grid.Controls.Add(theme, 1, 2);
            appearance.Controls.Add(grid);
            right.Controls.Add(appearance);

            var searchGroup = Group("Vyhledávání");
            var searchGrid = Grid();
            // Unlike the other combos this one is editable, so the user may pick a preset name or
            // type a custom URL.
            engine = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Width = 260,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            foreach (var e in Settings.SearchEngines) engine.Items.Add(e.Name);
            // A stored URL equal to a preset's URL shows that preset's name; any other URL is
            // shown as raw text.
            var current = Settings.SearchEngines.FirstOrDefault(e => e.Url == settings.SearchUrl);
            engine.Text = current != null ? current.Name : settings.SearchUrl;
            searchGrid.Controls.Add(Label("Vyhledávač:"), 0, 0);
            searchGrid.Controls.Add(engine, 1, 0);
            searchGrid.Controls.Add(new Label
            {
                Text = "Vyberte ze seznamu, nebo zadejte vlastní adresu,\nkde {q} nahradí hledaný text.",
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(3, 0, 3, 3)
            }, 1, 1);
            searchGroup.Controls.Add(searchGrid);
            right.Controls.Add(searchGroup);

            startWithWindows = new CheckBox
            {
                Text = "Spouštět StatBar s Windows",
                Checked = autoStart,
                AutoSize = true,
                Margin = new Padding(9, 9, 3, 3)
            };
            right.Controls.Add(startWithWindows);

            root.Controls.Add(right, 1, 0);

            // --- Rychlé spuštění ---
            var quick = Group("Rychlé spuštění (soubory lze také přetáhnout přímo na lištu)");
            var quickGrid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            // IntegralHeight is off so the list keeps exactly the height set here instead of
            // snapping to whole rows.
            quickList = new ListBox { Width = 440, Height = 130, IntegralHeight = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The list holds the QuickLaunchItem objects themselves, which Apply casts back, so
            // the shown text comes from their ToString.
            foreach (var it in settings.QuickLaunch) quickList.Items.Add(it);

            var qButtons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            qButtons.Controls.Add(Button("Přidat soubor…", AddFile));
            qButtons.Controls.Add(Button("Přidat složku…", AddFolder));
            qButtons.Controls.Add(Button("Odebrat", RemoveSelected));
            qButtons.Controls.Add(Button("Nahoru", () => MoveSelected(-1)));
            qButtons.Controls.Add(Button("Dolů", () => MoveSelected(1)));

            quickGrid.Controls.Add(quickList, 0, 0);
            quickGrid.Controls.Add(qButtons, 1, 0);
            quick.Controls.Add(quickGrid);
            root.Controls.Add(quick, 0, 1);
            root.SetColumnSpan(quick, 2);

            // --- Tlačítka ---
            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0)
            };
            // Cancel's DialogResult makes the dialog return Cancel when the button is clicked or
            // Escape is pressed through CancelButton; neither path calls Apply.
            var cancel = new Button { Text = "Storno", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 0) };
            var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(90, 0) };
            // Apply runs before DialogResult is set, so Settings already holds the new values when
            // ShowDialog returns OK.
            ok.Click += (s, e) => { Apply(); DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => Close();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            root.Controls.Add(buttons, 0, 2);
            root.SetColumnSpan(buttons, 2);

            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(root);
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ResumeLayout(true);
        }

        private void Apply()
        {
            // Mirrors the constructor: index 1 is bottom, and anything else, including -1, is top.
            Result.Edge = edge.SelectedIndex == 1 ? BarEdge.Bottom : BarEdge.Top;
            var screens = Screen.AllScreens;
            // Entry 0, an index past the current screen list, or a choice that is the primary
            // screen all store an empty name, so the primary monitor is never saved by device
            // name.
            Result.Monitor = monitor.SelectedIndex > 0 && monitor.SelectedIndex - 1 < screens.Length
                && !screens[monitor.SelectedIndex - 1].Primary
                ? screens[monitor.SelectedIndex - 1].DeviceName : "";
            // SelectedIndex is -1 only when nothing is selected; clamping it to 0 keeps the cast
            // from producing a negative mode.
            Result.Theme = (ThemeMode)Math.Max(0, theme.SelectedIndex);
            var typed = engine.Text.Trim();
            // Typed text is compared with preset names case-insensitively, so a preset name typed
            // in lower case still stores that preset's URL rather than the name.
            var preset = Settings.SearchEngines.FirstOrDefault(e => string.Equals(e.Name, typed, StringComparison.OrdinalIgnoreCase));
            // Text that matches no preset is saved unchanged as a custom URL, whether or not it
            // contains {q}; blank text falls back to the built-in default search URL.
            Result.SearchUrl = preset != null ? preset.Url
                : (typed.Length > 0 ? typed : "https://www.google.com/search?q={q}");
            // Rebuilds the list in its current display order, so moves and removals made with the
            // buttons take effect only here.
            Result.QuickLaunch = quickList.Items.Cast<QuickLaunchItem>().ToList();
        }

        private void AddFile()
        {
            // DereferenceLinks is off so picking a shortcut adds the .lnk file's own path rather
            // than its target; with Multiselect every chosen file is added.
            using (var dlg = new OpenFileDialog
            {
                Title = "Přidat do Rychlého spuštění",
                Filter = "Programy a zástupci|*.exe;*.lnk;*.bat;*.cmd;*.url;*.msc|Všechny soubory|*.*",
                Multiselect = true,
                DereferenceLinks = false
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Paths are appended without a duplicate check, so the same file can appear more
                // than once.
                foreach (var path in dlg.FileNames)
                    quickList.Items.Add(new QuickLaunchItem { Path = path });
            }
        }

        private void AddFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Vyberte složku pro Rychlé spuštění" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    quickList.Items.Add(new QuickLaunchItem { Path = dlg.SelectedPath });
            }
        }

        private void RemoveSelected()
        {
            int i = quickList.SelectedIndex;
            if (i < 0) return;
            quickList.Items.RemoveAt(i);
            // After a removal the selection stays at the same position or moves to the new last
            // item; for example, removing index 2 of three items leaves two and selects index 1.
            // Once the list is empty nothing is selected.
            if (quickList.Items.Count > 0) quickList.SelectedIndex = Math.Min(i, quickList.Items.Count - 1);
        }

        private void MoveSelected(int delta)
        {
            int i = quickList.SelectedIndex;
            int j = i + delta;
            // Returns without change when nothing is selected or the move would leave the list;
            // for example, moving index 0 up gives j = -1.
            if (i < 0 || j < 0 || j >= quickList.Items.Count) return;
            var item = quickList.Items[i];
            quickList.Items.RemoveAt(i);
            quickList.Items.Insert(j, item);
            // Reselecting the item at its new position lets repeated clicks keep moving it.
            quickList.SelectedIndex = j;
        }

        private static GroupBox Group(string text)
        {
            return new GroupBox
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 8, 8),
                Margin = new Padding(3, 3, 3, 6)
            };
        }

        private static FlowLayoutPanel Flow()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        }

        private static TableLayoutPanel Grid()
        {
            return new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                ColumnStyles = { new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.Percent, 100) }
            };
        }

        private static CheckBox Check(string text, bool value, Action<bool> set, bool indent = false)
        {
            var c = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(indent ? 23 : 3, 2, 3, 2) };
            // The setter runs on every toggle, so the bound Settings field changes at once, before
            // OK or Cancel is pressed.
            c.CheckedChanged += (s, e) => set(c.Checked);
            return c;
        }

        private static ComboBox Combo(string[] items, int selected)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            c.Items.AddRange(items);
            // The requested index is clamped into the item range; for example, 5 with three items
            // selects index 2.
            c.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, selected));
            return c;
        }

        private static Label Label(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 6, 3) };
        }

        private static Button Button(string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(120, 0), Margin = new Padding(6, 0, 0, 4) };
            b.Click += (s, e) => click();
            return b;
        }
    }
}
