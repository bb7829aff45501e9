/*
 * Stand-in for framework members that Mono lacks or gets wrong on Linux, replaced with Harmony
 * prefixes: SystemInformation.PowerStatus (Mono's X11 driver throws NotImplementedException) is
 * read from /sys/class/power_supply, or from the folder named by STATBAR_POWER_SUPPLY;
 * NetworkInterface.GetIPStatistics (not implemented on Linux) hands on the same interface's IPv4
 * statistics, which Mono reads from /sys/class/net; the shell's "open" in Process.Start, which
 * Mono cannot do for anything but a program, hands URLs, settings pages, folders and documents to
 * the stand-in explorer.exe on PATH; and GroupBox's preferred size, which Mono measures from its
 * children's current bounds (so each layout pass makes a group taller), is measured from their
 * preferred sizes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using HarmonyLib;

namespace StatBar.MonoHost
{
    public static class MonoPatches
    {
        public const string PowerSupplyVariable = "STATBAR_POWER_SUPPLY";
        private static bool installed;

        public static void Install()
        {
            if (installed) return;
            installed = true;
            Harmony harmony = new Harmony("StatBar.MonoHost");
            Type driver = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIDriver");
            harmony.Patch(AccessTools.PropertyGetter(driver, "PowerStatus"),
                prefix: new HarmonyMethod(typeof(MonoPatches), nameof(PowerStatusPrefix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkInterface), "GetIPStatistics"),
                prefix: new HarmonyMethod(typeof(MonoPatches), nameof(IPStatisticsPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Process), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(MonoPatches), nameof(StartPrefix)));
            harmony.Patch(AccessTools.Method(typeof(GroupBox), "GetPreferredSizeCore"),
                prefix: new HarmonyMethod(typeof(MonoPatches), nameof(GroupBoxSizePrefix)));
        }

        private static bool PowerStatusPrefix(ref PowerStatus __result)
        {
            __result = ReadPowerStatus();
            return false;
        }

        private static bool IPStatisticsPrefix(NetworkInterface __instance, ref IPInterfaceStatistics __result)
        {
            __result = new IPv4Statistics(__instance.GetIPv4Statistics());
            return false;
        }

        private const int ExecuteAccess = 1;   // X_OK

        [DllImport("libc")]
        private static extern int access(string path, int mode);

        /// <summary>
        /// Shell-execute of a target that is not a program (a URI scheme, an existing folder or an
        /// existing file that cannot be executed) starts explorer.exe with the target, quoted, and
        /// then the arguments, as Windows' explorer.exe opens it. Anything else starts as before.
        /// </summary>
        private static void StartPrefix(Process __instance)
        {
            ProcessStartInfo info = __instance.StartInfo;
            string target = info.FileName;
            if (!info.UseShellExecute || string.IsNullOrEmpty(target)) return;
            if (!Regex.IsMatch(target, "^[A-Za-z][A-Za-z0-9+.-]+:") && !Directory.Exists(target)
                && !(File.Exists(target) && access(target, ExecuteAccess) != 0))
                return;
            info.FileName = "explorer.exe";
            info.Arguments = "\"" + target + "\"" + (string.IsNullOrEmpty(info.Arguments) ? "" : " " + info.Arguments);
        }

        /// <summary>
        /// The largest preferred size of the group's children (their Size when not auto-sized; an
        /// undocked child from where it stands), with their margins, plus the group's padding and
        /// its caption's height.
        /// </summary>
        private static bool GroupBoxSizePrefix(GroupBox __instance, ref Size __result)
        {
            Padding padding = __instance.Padding;
            int caption = __instance.Font.Height;
            Size need = Size.Empty;
            foreach (Control child in __instance.Controls)
            {
                Size size = child.AutoSize ? child.GetPreferredSize(Size.Empty) : child.Size;
                Point at = child.Dock == DockStyle.None
                    ? new Point(child.Left - padding.Left, child.Top - padding.Top - caption)
                    : new Point(child.Margin.Left, child.Margin.Top);
                need.Width = Math.Max(need.Width, at.X + size.Width + child.Margin.Right);
                need.Height = Math.Max(need.Height, at.Y + size.Height + child.Margin.Bottom);
            }
            __result = new Size(need.Width + padding.Horizontal, need.Height + padding.Vertical + caption);
            return false;
        }

        private static string Read(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private static long Number(string folder, string name)
        {
            long value;
            return long.TryParse(Read(folder, name), out value) ? value : -1;
        }

        /// <summary>
        /// The first battery, and the mains supplies, of the power-supply folder, in the shape of
        /// Windows' GetSystemPowerStatus.
        /// </summary>
        internal static PowerStatus ReadPowerStatus()
        {
            string root = Environment.GetEnvironmentVariable(PowerSupplyVariable);
            if (string.IsNullOrEmpty(root)) root = "/sys/class/power_supply";
            string[] supplies = Directory.Exists(root) ? Directory.GetDirectories(root).OrderBy(s => s).ToArray() : new string[0];
            string battery = supplies.FirstOrDefault(s => Read(s, "type") == "Battery");
            string[] mains = supplies.Where(s => new[] { "Mains", "USB" }.Contains(Read(s, "type"))).ToArray();
            string state = battery == null ? null : Read(battery, "status");

            PowerLineStatus line = mains.Length > 0
                ? (mains.Any(s => Read(s, "online") == "1") ? PowerLineStatus.Online : PowerLineStatus.Offline)
                : state == "Discharging" ? PowerLineStatus.Offline
                : state == "Charging" || state == "Full" || state == "Not charging" ? PowerLineStatus.Online
                : PowerLineStatus.Unknown;
            if (battery == null)
                return NewPowerStatus(BatteryChargeStatus.NoSystemBattery, -1, 1f, -1, line);

            long capacity = Math.Max(0, Math.Min(100, Number(battery, "capacity")));
            BatteryChargeStatus charge = capacity > 66 ? BatteryChargeStatus.High
                : capacity < 5 ? BatteryChargeStatus.Low | BatteryChargeStatus.Critical
                : capacity < 33 ? BatteryChargeStatus.Low : 0;
            if (state == "Charging") charge |= BatteryChargeStatus.Charging;

            // Time left only while discharging: energy over power (µWh, µW) or charge over
            // current (µAh, µA).
            long now = Number(battery, "energy_now"), rate = Number(battery, "power_now");
            if (now < 0 || rate <= 0) { now = Number(battery, "charge_now"); rate = Number(battery, "current_now"); }
            int remaining = state == "Discharging" && now >= 0 && rate > 0 ? (int)(now * 3600 / rate) : -1;
            return NewPowerStatus(charge, -1, capacity / 100f, remaining, line);
        }

        private static PowerStatus NewPowerStatus(BatteryChargeStatus charge, int fullLifetime, float percent, int remaining, PowerLineStatus line)
        {
            return (PowerStatus)Activator.CreateInstance(typeof(PowerStatus), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { charge, fullLifetime, percent, remaining, line }, null);
        }

        /// <summary>
        /// IPv4 figures in the shape of the IP statistics.
        /// </summary>
        private sealed class IPv4Statistics : IPInterfaceStatistics
        {
            private readonly IPv4InterfaceStatistics s;

            public IPv4Statistics(IPv4InterfaceStatistics statistics) { s = statistics; }

            public override long BytesReceived { get { return s.BytesReceived; } }
            public override long BytesSent { get { return s.BytesSent; } }
            public override long IncomingPacketsDiscarded { get { return s.IncomingPacketsDiscarded; } }
            public override long IncomingPacketsWithErrors { get { return s.IncomingPacketsWithErrors; } }
            public override long IncomingUnknownProtocolPackets { get { return s.IncomingUnknownProtocolPackets; } }
            public override long NonUnicastPacketsReceived { get { return s.NonUnicastPacketsReceived; } }
            public override long NonUnicastPacketsSent { get { return s.NonUnicastPacketsSent; } }
            public override long OutgoingPacketsDiscarded { get { return s.OutgoingPacketsDiscarded; } }
            public override long OutgoingPacketsWithErrors { get { return s.OutgoingPacketsWithErrors; } }
            public override long OutputQueueLength { get { return s.OutputQueueLength; } }
            public override long UnicastPacketsReceived { get { return s.UnicastPacketsReceived; } }
            public override long UnicastPacketsSent { get { return s.UnicastPacketsSent; } }
        }
    }
}
