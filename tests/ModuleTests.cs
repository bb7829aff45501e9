/*
 * Exercises each bar module on its own and compares its numbers and tooltips with values read
 * independently from /proc, from a power-supply tree the test writes, or from a network namespace
 * the test sets up. Each module's click action is checked through Support.Launched, which returns
 * the arguments of the process start it caught. The constructor starts a fresh log per test. The
 * quick launch menu and search tests build a whole bar to reach the menu and the text box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using StatBar.Modules;
using StatBar.MonoHost;
using Xunit;

namespace StatBar.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// One left click, reused by the click-action checks.
        /// </summary>
        private static readonly MouseEventArgs LeftClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

        public ModuleTests()
        {
            Support.NewLog();
        }

        [Fact]
        public void CpuFollowsLoadAndOpensTaskManager()
        {
            var cpu = new CpuModule(() => true);
            // Spins for 300 ms to load a core before the first Update, so the usage must come out
            // above 0.1 %.
            DateTime end = DateTime.Now.AddMilliseconds(300);
            while (DateTime.Now < end) { }
            cpu.Update();
            Assert.InRange(cpu.Usage, 0.1, 100);
            string tip = cpu.GetTooltip(Point.Empty);
            Assert.Contains("Logických procesorů: " + Environment.ProcessorCount, tip);
            // The process, thread and handle counts must each be positive.
            Assert.Matches(@"Procesy: [1-9]\d*   Vlákna: [1-9]\d*   Popisovače: [1-9]\d*", tip);
            Assert.Equal("", Support.Launched("taskmgr.exe", () => cpu.OnClick(LeftClick, Point.Empty)));
        }

        [Fact]
        public void MemoryShowsTotalCommitAndCacheAndOpensResourceMonitor()
        {
            var memory = new MemoryModule();
            // MemTotal is the second whitespace-separated field and is given in kB, so it is
            // multiplied by 1024 and formatted the way the module formats bytes.
            string total = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            long kb = long.Parse(total.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            string tip = memory.GetTooltip(Point.Empty);
            Assert.Contains("Celkem: " + Format.Bytes(kb * 1024.0), tip);
            // The leading newlines tie these labels to the start of their own lines.
            Assert.Contains("\nPotvrzeno: ", tip);
            Assert.Contains("\nMezipaměť: ", tip);
            Assert.Equal("", Support.Launched("resmon.exe", () => memory.OnClick(LeftClick, Point.Empty)));
        }

        [Fact]
        public void DiskShowsFreeSpaceAndOpensTheDrive()
        {
            var drive = new DriveInfo("/");
            var disk = new DiskModule(drive);
            // ' z ' separates free space from total size, and the tooltip line must end with the
            // formatted total of '/'.
            Assert.Contains(" z " + Format.Bytes(drive.TotalSize) + "\n", disk.GetTooltip(Point.Empty));
            string opened = null;
            // Opening the drive starts explorer with the drive root and shows no message box.
            Assert.Equal(0, Support.MessageBoxes(() => opened = Support.Launched("explorer.exe", () => disk.OnClick(LeftClick, Point.Empty))));
            Assert.Equal("/", opened);
        }

        [Fact]
        public void NetworkCountsTrafficOnAnInterfaceAndOpensConnections()
        {
            // A veth pair into a network namespace of the test's own: what is sent to the far end
            // leaves through sbt0, a counted interface.
            Support.Process("ip", "netns add statbar-test");
            try
            {
                Support.Process("ip", "link add sbt0 type veth peer name sbt1 netns statbar-test");
                Support.Process("ip", "addr add 10.213.7.1/30 dev sbt0");
                Support.Process("ip", "link set sbt0 up");
                Support.Process("ip", "-n statbar-test addr add 10.213.7.2/30 dev sbt1");
                Support.Process("ip", "-n statbar-test link set sbt1 up");
                // The system may report the link as up a little after ip returns, so the test
                // waits for it.
                Assert.True(Support.PumpUntil(() => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "sbt0" && n.OperationalStatus == OperationalStatus.Up)));
                var network = new NetworkModule();
                // The first updates may only take a new baseline, after the system reports the
                // new interface.
                using (var udp = new UdpClient())
                    Assert.True(Support.PumpUntil(() =>
                    {
                        // Each round sends 50 datagrams of 1000 bytes, 50 000 bytes in all, waits
                        // 200 ms and updates, and repeats until the measured upload rate exceeds
                        // 1000.
                        for (int i = 0; i < 50; i++) udp.Send(new byte[1000], 1000, "10.213.7.2", 9);
                        System.Threading.Thread.Sleep(200);
                        network.Update();
                        return Support.Get<double>(network, "up") > 1000;
                    }));
                // The tooltip lists sbt0 with its address, a link speed in Mb/s or Gb/s, and
                // received and sent totals on an indented line.
                Assert.Matches(@"\nsbt0 – [^\n]*\n    IP: 10\.213\.7\.1   Rychlost: \d+ [MG]b/s\n    Přijato: [^\n]+   Odesláno: \d", network.GetTooltip(Point.Empty));
                // A click opens the network connections applet through control.exe.
                Assert.Equal("ncpa.cpl", Support.Launched("control.exe", () => network.OnClick(LeftClick, Point.Empty)));
            }
            finally { Support.Process("ip", "netns del statbar-test"); }
        }

        [Fact]
        public void UptimeMatchesTheMachine()
        {
            var uptime = new UptimeModule();
            // The first field of /proc/uptime is seconds with a decimal point, hence the invariant
            // culture; the module must agree within 2 s.
            double seconds = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(Support.Get<TimeSpan>(uptime, "uptime").TotalSeconds, seconds - 2, seconds + 2);
            string tip = uptime.GetTooltip(Point.Empty);
            Assert.StartsWith("Počítač běží ", tip);
            // Fast startup is mentioned only when the current platform has it.
            Assert.Equal(Platform.HasFastStartup(Platform.Current), tip.Contains("Rychlém spuštění"));
        }

        [Fact]
        public void BatteryShowsAMadeUpBatteryAndHidesWithoutOne()
        {
            string root = Support.TempDir();
            // Writes one file of the tree, ending in a newline as sysfs values do.
            Action<string, string, string> write = (dir, name, value) =>
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
                File.WriteAllText(Path.Combine(root, dir, name), value + "\n");
            };
            write("AC", "type", "Mains");
            write("AC", "online", "0");
            write("BAT0", "type", "Battery");
            write("BAT0", "capacity", "57");
            write("BAT0", "status", "Discharging");
            // An energy of 27 000 000 over a power of 18 000 000 gives 1.5 h, which the tooltip
            // shows as 1 h 30 min.
            write("BAT0", "energy_now", "27000000");
            write("BAT0", "power_now", "18000000");
            // The module reads its power supplies from the directory this variable names; the
            // variable is cleared in finally.
            Environment.SetEnvironmentVariable(MonoPatches.PowerSupplyVariable, root);
            try
            {
                var battery = new BatteryModule();
                Assert.True(battery.IsAvailable);
                Assert.StartsWith("Baterie: 57 %, na baterii\nZbývá: 1 h 30 min\n", battery.GetTooltip(Point.Empty));
                // Plugging in and charging must change the state text after the next Update.
                write("AC", "online", "1");
                write("BAT0", "status", "Charging");
                battery.Update();
                Assert.StartsWith("Baterie: 57 %, nabíjí se\n", battery.GetTooltip(Point.Empty));
                // A click opens the power options through control.exe.
                Assert.Equal("powercfg.cpl", Support.Launched("control.exe", () => battery.OnClick(LeftClick, Point.Empty)));
                // With BAT0 gone only the mains supply is left, so the module reports itself
                // unavailable.
                Directory.Delete(Path.Combine(root, "BAT0"), true);
                battery.Update();
                Assert.False(battery.IsAvailable);
            }
            finally { Environment.SetEnvironmentVariable(MonoPatches.PowerSupplyVariable, null); }
        }

        [Fact]
        public void ClockTooltipShowsTodaysWeekAndOpensDateSettings()
        {
            var clock = new ClockModule(() => true);
            DateTime now = DateTime.Now;
            // The tooltip shows today's ISO week and the day of the year.
            Assert.Contains("\nTýden č. " + Format.IsoWeek(now) + ", " + now.DayOfYear + ". den v roce\n", clock.GetTooltip(Point.Empty));
            Assert.Equal("timedate.cpl", Support.Launched("control.exe", () => clock.OnClick(LeftClick, Point.Empty)));
        }

        [Fact]
        public void QuickLaunchStartsTheClickedItemAndAsksToAddWhenEmpty()
        {
            var settings = new Settings();
            settings.QuickLaunch.Add(new QuickLaunchItem { Path = "first-tool" });
            settings.QuickLaunch.Add(new QuickLaunchItem { Path = "second-tool", Arguments = "--a b" });
            var quick = new QuickLaunchModule(settings) { Bounds = new Rectangle(100, 0, 48, 26) };
            // Slots are 26 px wide at 96 DPI.
            Assert.Equal("--a b", Support.Launched("second-tool", () => quick.OnClick(LeftClick, new Point(127, 10))));
            // Over the first slot the tooltip gives the name and the path, a blank line and the
            // right-click hint; a path that is not a file shows as it stands in both places.
            Assert.Equal("first-tool\nfirst-tool\n\nPravým tlačítkem další možnosti.", quick.GetTooltip(new Point(110, 10)));
            // A point past the item slots has no tooltip.
            Assert.Null(quick.GetTooltip(new Point(190, 10)));

            settings.QuickLaunch.Clear();
            int asked = 0;
            quick.AddRequested += delegate { asked++; };
            // With no items, a click raises AddRequested once instead of launching anything.
            quick.OnClick(LeftClick, new Point(105, 10));
            Assert.Equal(1, asked);
        }

        [Fact]
        public void QuickLaunchMenuMovesAndRemovesItems()
        {
            using (BarForm bar = Support.NewBar())
            {
                var settings = Support.Get<Settings>(bar, "settings");
                settings.QuickLaunch.Add(new QuickLaunchItem { Path = "/bin" });
                settings.QuickLaunch.Add(new QuickLaunchItem { Path = "second" });
                // Relayout gives the new items slots so that the first one can be hit.
                Support.Call(bar, "Relayout");
                var quick = Support.Get<QuickLaunchModule>(bar, "quickLaunch");
                Point first = new Point(quick.Bounds.Left + 5, 10);

                // OnRightClick returns true when the point is on an item, after opening that
                // item's menu.
                Assert.True(quick.OnRightClick(bar, first));
                ContextMenuStrip menu = Support.OpenMenu();
                Assert.Equal(new[] { "Spustit", "Otevřít umístění souboru", "", "Posunout doleva", "Posunout doprava", "Odebrat z lišty" },
                    menu.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "" : i.Text));
                // The first item cannot move further left.
                Assert.False(Support.Item(menu, "Posunout doleva").Enabled);
                // Opening the file location asks explorer to select the path.
                Assert.Equal("/select,/bin", Support.Launched("explorer.exe", () => Support.Item(menu, "Otevřít umístění souboru").PerformClick()));
                // A click closes and disposes the menu, so each action opens it again.
                quick.OnRightClick(bar, first);
                Support.Item(Support.OpenMenu(), "Posunout doprava").PerformClick();
                // Moving right swaps the two items and saves at once.
                Assert.Equal(new[] { "second", "/bin" }, settings.QuickLaunch.Select(i => i.Path));
                Assert.Contains("<Path>/bin</Path>", File.ReadAllText(Support.SettingsPath(bar)));

                quick.OnRightClick(bar, first);
                // The first slot now holds second, so removing it leaves only /bin.
                Support.Item(Support.OpenMenu(), "Odebrat z lišty").PerformClick();
                Assert.Equal(new[] { "/bin" }, settings.QuickLaunch.Select(i => i.Path));
            }
        }

        [Fact]
        public void WebSearchOpensTheQueryAndEscapeClears()
        {
            using (BarForm bar = Support.NewBar())
            {
                var box = Support.Get<TextBox>(Support.Get<SearchModule>(bar, "search"), "box");
                Action<Keys> press = key => Support.Call(box, "OnKeyDown", new KeyEventArgs(key));

                // Text made only of whitespace is ignored: no launch, no message box, no log
                // entry, and the box keeps its text.
                box.Text = "   ";
                Assert.Equal(0, Support.MessageBoxes(() => press(Keys.Return)));
                Assert.Equal("   ", box.Text);
                Assert.Equal("", Support.ReadLog());

                box.Text = " kočka a pes ";
                string opened = null;
                // The text is trimmed and escaped as UTF-8 into the default Google template,
                // opened through explorer, and the box is emptied.
                Assert.Equal(0, Support.MessageBoxes(() => opened = Support.Launched("explorer.exe", () => press(Keys.Return))));
                Assert.Equal("https://www.google.com/search?q=ko%C4%8Dka%20a%20pes", opened);
                Assert.Equal("", box.Text);

                box.Text = "text";
                // Escape clears the box without searching.
                press(Keys.Escape);
                Assert.Equal("", box.Text);
            }
        }
    }
}
