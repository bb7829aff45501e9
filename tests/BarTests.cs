/*
 * Drives a BarForm through the Support helpers, which build the bar, read and call its members by
 * name, pump the message loop and report launched processes, message boxes and the log. Each test
 * follows one behaviour end to end: docking and the reserved strip, crash cleanup, disk modules,
 * the context menu, the settings dialog, drag and drop, theme colours, hover tooltips, shell
 * messages and error isolation. xUnit creates a new instance per test, so the constructor's fresh
 * log lets log assertions see only that test's entries. Tests that change the registry or auto
 * start put the old state back in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using StatBar.Modules;
using Xunit;

namespace StatBar.Tests
{
    public class BarTests
    {
        public BarTests()
        {
            Support.NewLog();
        }

        /// <summary>
        /// Expected bar rectangle: the full width of the primary screen, 26 px tall, flush with its
        /// top or, for Bottom, ending at its bottom edge (on a 1080 px screen at Y 0 that is Y
        /// 1054).
        /// </summary>
        private static Rectangle Strip(BarEdge edge)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            return new Rectangle(screen.X, edge == BarEdge.Top ? screen.Y : screen.Bottom - 26, screen.Width, 26);
        }

        /// <summary>
        /// True while the bar's AppBar helper holds a registration with the shell; several tests
        /// use it to check that the reserved strip is given back.
        /// </summary>
        private static bool Registered(BarForm bar)
        {
            return Support.Get<bool>(Support.Get<AppBar>(bar, "appBar"), "registered");
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each matching control before its
        /// descendants, so controls nested inside panels or group boxes are found too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        /// <summary>
        /// Single throws when no control or more than one carries the text, so a renamed or
        /// duplicated label fails the test instead of matching the wrong control.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control
        {
            return All<T>(parent).Single(c => c.Text == text);
        }

        [Fact]
        public void StartsWithDefaultsDockedAtTopAndTicks()
        {
            using (BarForm bar = Support.NewBar())
            {
                // A bar built with default settings docks to the top edge and registers with the
                // shell.
                Assert.Equal(Strip(BarEdge.Top), bar.Bounds);
                Assert.True(Registered(bar));
                var clock = Support.Get<ClockModule>(bar, "clock");
                // The clock is the rightmost module and ends 8 px inside the client area.
                Assert.Equal(bar.ClientSize.Width - 8, clock.Bounds.Right);
                // Each of these default modules must have been given a non-empty slot by the
                // layout.
                foreach (string name in new[] { "quickLaunch", "cpu", "memory", "network", "uptime", "search" })
                    Assert.True(Support.Get<Module>(bar, name).Bounds.Width > 0, name);
                // The clock's stored time has to advance within 2.5 s, which shows that the bar's
                // timer runs and updates modules.
                DateTime before = Support.Get<DateTime>(clock, "now");
                Assert.True(Support.PumpUntil(() => Support.Get<DateTime>(clock, "now") > before, 2500));
            }
        }

        [Fact]
        public void CrashUnregistersTheStrip()
        {
            using (BarForm bar = Support.NewBar())
            {
                // The crash handler must release the shell registration so the screen space does
                // not stay reserved, and it must write the exception message to the log.
                Program.OnCrash(new InvalidOperationException("spadlo"));
                Assert.False(Registered(bar));
                Assert.Contains("spadlo", Support.ReadLog());
            }
        }

        [Fact]
        public void ShowsOneDiskModulePerFixedDrive()
        {
            using (BarForm bar = Support.NewBar())
            {
                // Only fixed drives that are ready get a module, and the modules must follow the
                // order in which DriveInfo reports them.
                var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name);
                var disks = Support.Get<System.Collections.Generic.List<DiskModule>>(bar, "disks");
                Assert.Equal(fixedDrives, disks.Select(d => d.Root));
                Assert.All(disks, d => Assert.True(d.Bounds.Width > 0));
            }
        }

        [Fact]
        public void MenuMovesTheBarTogglesAutoStartAndExits()
        {
            // Auto start lives in the user's registry, so its state is saved here and set back in
            // finally.
            bool autoStart = AutoStart.IsEnabled;
            // Not in a using block because the Exit item disposes the bar itself; the Dispose in
            // finally covers a test that fails earlier.
            BarForm bar = Support.NewBar();
            try
            {
                // A clicked item closes the menu, so every step right-clicks the bar again to
                // reopen it.
                Func<ContextMenuStrip> open = () =>
                {
                    Support.Call(bar, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 300, 10, 0));
                    return Support.OpenMenu();
                };
                ContextMenuStrip menu = open();
                // Separators are mapped to empty strings so their positions are checked along with
                // the item texts.
                Assert.Equal(new[] { "Nastavení…", "Přidat do Rychlého spuštění…", "Umístění", "Spouštět s Windows", "", "Správce úloh", "O programu StatBar", "", "Ukončit" },
                    menu.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "" : i.Text));
                // The first entry of the Umístění submenu is checked for the default top edge; its
                // second entry docks to the bottom.
                Assert.True(((ToolStripMenuItem)Support.Item(menu, "Umístění").DropDownItems[0]).Checked);

                ((ToolStripMenuItem)Support.Item(menu, "Umístění").DropDownItems[1]).PerformClick();
                // Moving happens asynchronously, so the test pumps messages until the bounds
                // match, and the new edge must already be in the settings file.
                Assert.True(Support.PumpUntil(() => bar.Bounds == Strip(BarEdge.Bottom)));
                Assert.Contains("<Edge>Bottom</Edge>", File.ReadAllText(Support.SettingsPath(bar)));

                Support.Item(open(), "Spouštět s Windows").PerformClick();
                // Clicking the auto start item flips the stored state.
                Assert.NotEqual(autoStart, AutoStart.IsEnabled);
                // Task Manager starts with no arguments, and the about item shows exactly one
                // message box.
                Assert.Equal("", Support.Launched("taskmgr.exe", () => Support.Item(open(), "Správce úloh").PerformClick()));
                Assert.Equal(1, Support.MessageBoxes(() => Support.Item(open(), "O programu StatBar").PerformClick()));

                // Exit closes the form and unregisters it from the shell.
                Support.Item(open(), "Ukončit").PerformClick();
                Assert.True(Support.PumpUntil(() => bar.IsDisposed));
                Assert.False(Registered(bar));
            }
            finally
            {
                AutoStart.Set(autoStart);
                bar.Dispose();
            }
        }

        [Fact]
        public void SettingsDialogAppliesOnOkAndChangesNothingOnCancel()
        {
            // Two quick launch items give the list box something to reorder.
            var start = new Settings();
            start.QuickLaunch.Add(new QuickLaunchItem { Path = "a" });
            start.QuickLaunch.Add(new QuickLaunchItem { Path = "b" });
            using (BarForm bar = Support.NewBar(start))
            {
                // The bar's live settings object, checked after OK and again after Storno.
                Settings settings = Support.Get<Settings>(bar, "settings");
                Func<SettingsForm> open = () =>
                {
                    Support.Call(bar, "OpenSettings");
                    return Support.Get<SettingsForm>(bar, "settingsForm");
                };

                SettingsForm dialog = open();
                // Unchecking CPU, picking the second edge entry, typing an engine name and moving
                // the first item down are all applied together when OK is clicked.
                Find<CheckBox>(dialog, "Procesor (CPU)").Checked = false;
                Find<ComboBox>(dialog, "Nahoře").SelectedIndex = 1;
                // The only combo box with DropDown style is the editable search field; typing an
                // engine name there must resolve to that engine's full URL template.
                All<ComboBox>(dialog).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "seznam";
                ListBox list = All<ListBox>(dialog).Single();
                list.SelectedIndex = 0;
                Find<Button>(dialog, "Dolů").PerformClick();
                Find<Button>(dialog, "OK").PerformClick();

                Assert.True(Support.PumpUntil(() => bar.Bounds == Strip(BarEdge.Bottom)));
                Assert.False(settings.ShowCpu);
                // A hidden module is laid out with an empty rectangle.
                Assert.Equal(Rectangle.Empty, Support.Get<CpuModule>(bar, "cpu").Bounds);
                Assert.Equal("https://search.seznam.cz/?q={q}", settings.SearchUrl);
                // Dolů moved the selected first item down, swapping a and b.
                Assert.Equal(new[] { "b", "a" }, settings.QuickLaunch.Select(i => i.Path));
                // The saved text is kept so the Storno pass can check that the file stays byte for
                // byte the same.
                string saved = File.ReadAllText(Support.SettingsPath(bar));
                Assert.Contains("<ShowCpu>false</ShowCpu>", saved);

                dialog = open();
                Find<CheckBox>(dialog, "Datum a čas").Checked = false;
                // Changes made before Storno must reach neither the live settings nor the file.
                Find<Button>(dialog, "Odebrat").PerformClick();
                Find<Button>(dialog, "Storno").PerformClick();
                // A short pump gives any deferred handling a chance to run before checking that
                // nothing changed.
                Support.Pump(100);
                Assert.True(settings.ShowClock);
                Assert.Equal(2, settings.QuickLaunch.Count);
                Assert.Equal(saved, File.ReadAllText(Support.SettingsPath(bar)));
            }
        }

        [Fact]
        public void DroppedFilesAreAddedOnceEach()
        {
            // Quick launch starts hidden with one item already listed, to check that a drop both
            // shows the module and skips paths already present.
            var start = new Settings { ShowQuickLaunch = false };
            start.QuickLaunch.Add(new QuickLaunchItem { Path = "/bin/ls" });
            using (BarForm bar = Support.NewBar(start))
            {
                // The drop repeats /bin/cat and includes the existing /bin/ls, so exactly one new
                // path should be added.
                var data = new DataObject(DataFormats.FileDrop, new[] { "/bin/ls", "/bin/cat", "/bin/cat" });
                Support.Call(bar, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Link, DragDropEffects.Link));
                Settings settings = Support.Get<Settings>(bar, "settings");
                Assert.Equal(new[] { "/bin/ls", "/bin/cat" }, settings.QuickLaunch.Select(i => i.Path));
                Assert.True(settings.ShowQuickLaunch);
                // Reloading the file shows the drop was saved, not only applied in memory.
                Assert.Equal(2, Settings.Load(Support.SettingsPath(bar)).QuickLaunch.Count);
            }
        }

        [Fact]
        public void FollowsTheSystemColours()
        {
            // Keys under HKEY_CURRENT_USER that the theme is read from; the test writes them and
            // deletes both trees afterwards.
            const string personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            const string dwm = @"Software\Microsoft\Windows\DWM";
            using (BarForm bar = Support.NewBar())
            {
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(dwm)) key.SetValue("AccentColor", 0x00D47800, RegistryValueKind.DWord);
                    using (var key = Registry.CurrentUser.CreateSubKey(personalize)) key.SetValue("SystemUsesLightTheme", 1, RegistryValueKind.DWord);
                    // The handler is called directly, once with the Color category and once with
                    // General, so both categories must trigger a reread.
                    Support.Call(bar, "OnUserPreferenceChanged", null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.Color));
                    // With the light theme the background is 243 grey and the accent comes from
                    // the AccentColor value.
                    Assert.Equal(Color.FromArgb(243, 243, 243), bar.BackColor);
                    Assert.Equal(Color.FromArgb(0, 120, 212), Support.Get<Theme>(bar, "theme").Accent);

                    using (var key = Registry.CurrentUser.CreateSubKey(personalize)) key.SetValue("SystemUsesLightTheme", 0, RegistryValueKind.DWord);
                    Support.Call(bar, "OnUserPreferenceChanged", null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General));
                    // Dark gives a 32 grey background and a lighter accent derived from the same
                    // AccentColor value.
                    Assert.Equal(Color.FromArgb(32, 32, 32), bar.BackColor);
                    Assert.Equal(Color.FromArgb(63, 153, 222), Support.Get<Theme>(bar, "theme").Accent);
                }
                finally
                {
                    // Passing false makes a missing key no error, so cleanup also works when setup
                    // failed midway.
                    Registry.CurrentUser.DeleteSubKeyTree(personalize, false);
                    Registry.CurrentUser.DeleteSubKeyTree(dwm, false);
                }
            }
        }

        [Fact]
        public void HoverHighlightsAndShowsTheLiveTooltipAfterADelay()
        {
            using (BarForm bar = Support.NewBar())
            {
                var cpu = Support.Get<CpuModule>(bar, "cpu");
                // 3 px inside the CPU module's left edge at y 10, so the point lies over that
                // module.
                Point over = new Point(cpu.Bounds.Left + 3, 10);
                Support.Call(bar, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, over.X, over.Y, 0));
                Assert.Same(cpu, Support.Get<Module>(bar, "hovered"));
                Assert.Equal(over, cpu.Hover);
                Assert.Equal(Cursors.Hand, bar.Cursor);
                // The tooltip is not shown at once; it appears after a delay, here within 2 s, and
                // carries the module's text for that exact point.
                Assert.Null(Support.Get<string>(bar, "tipText"));
                Assert.True(Support.PumpUntil(() => Support.Get<string>(bar, "tipText") != null, 2000));
                Assert.Equal(cpu.GetTooltip(over), Support.Get<string>(bar, "tipText"));

                // Leaving the bar clears the hover point and hides the tooltip.
                Support.Call(bar, "OnMouseLeave", EventArgs.Empty);
                Assert.Null(cpu.Hover);
                Assert.Null(Support.Get<string>(bar, "tipText"));
            }
        }

        [Fact]
        public void FollowsTheShellsAppBarMessages()
        {
            using (BarForm bar = Support.NewBar())
            {
                // Builds a window message and hands it straight to WndProc, the way the shell
                // would deliver it.
                Action<int, int, int> send = (msg, wParam, lParam) =>
                {
                    var args = new object[] { Message.Create(bar.Handle, msg, (IntPtr)wParam, (IntPtr)lParam) };
                    Support.Call(bar, "WndProc", args);
                };
                // RegisterWindowMessage returns the same id for the same name, so registering the
                // name here yields the bar's callback id.
                int callback = (int)Native.RegisterWindowMessage("StatBar.AppBarCallback");
                // lParam 1 reports that a full-screen app opened and 0 that it closed; the bar
                // keeps this in a flag.
                send(callback, Native.ABN_FULLSCREENAPP, 1);
                Assert.True(Support.Get<bool>(bar, "fullScreenAppOpen"));
                send(callback, Native.ABN_FULLSCREENAPP, 0);
                Assert.False(Support.Get<bool>(bar, "fullScreenAppOpen"));

                // After an explorer restart the shell broadcasts TaskbarCreated, and the bar must
                // register again.
                Support.Get<AppBar>(bar, "appBar").Unregister();
                send((int)Native.RegisterWindowMessage("TaskbarCreated"), 0, 0);
                Assert.True(Registered(bar));

                Settings settings = Support.Get<Settings>(bar, "settings");
                // Display and DPI changes make the bar dock again at the edge now in its settings,
                // so changing Edge first shows that the settings are read anew.
                settings.Edge = BarEdge.Bottom;
                send(0x007E, 0, 0);  // WM_DISPLAYCHANGE
                Assert.True(Support.PumpUntil(() => bar.Bounds == Strip(BarEdge.Bottom)));
                settings.Edge = BarEdge.Top;
                send(0x02E0, 0, 0);  // WM_DPICHANGED
                Assert.True(Support.PumpUntil(() => bar.Bounds == Strip(BarEdge.Top)));
            }
        }

        [Fact]
        public void AThrowingModuleIsLoggedOnceAndTheRestKeepsWorking()
        {
            using (BarForm bar = Support.NewBar())
            {
                // A null list makes QuickLaunchModule fail on every update.
                Support.Get<Settings>(bar, "settings").QuickLaunch = null;
                int ticks = Support.Get<int>(bar, "ticks");
                // Waiting for at least two more ticks lets the module fail repeatedly, yet the log
                // must hold its error only once.
                Assert.True(Support.PumpUntil(() => Support.Get<int>(bar, "ticks") >= ticks + 2, 3000));
                string log = Support.ReadLog();
                // Splitting on the message gives one more part than there are occurrences.
                Assert.Equal(1, log.Split(new[] { "Chyba modulu QuickLaunchModule" }, StringSplitOptions.None).Length - 1);
                // The failing module is hidden while the others keep their slots.
                Assert.Equal(Rectangle.Empty, Support.Get<QuickLaunchModule>(bar, "quickLaunch").Bounds);
                Assert.True(Support.Get<CpuModule>(bar, "cpu").Bounds.Width > 0);
            }
        }

        [Fact]
        public void AFailedLaunchShowsAMessageAndIsLogged()
        {
            var settings = new Settings();
            settings.QuickLaunch.Add(new QuickLaunchItem { Path = "/nonexistent/tool" });
            // A module built without a bar, with a 22 px slot, so the click at (5, 5) lands on the
            // only item.
            var quick = new QuickLaunchModule(settings) { Bounds = new Rectangle(0, 0, 22, 26) };
            // Starting a missing file shows one message box and logs the path.
            Assert.Equal(1, Support.MessageBoxes(() => quick.OnClick(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0), new Point(5, 5))));
            Assert.Contains("Nelze spustit /nonexistent/tool", Support.ReadLog());
        }
    }
}
