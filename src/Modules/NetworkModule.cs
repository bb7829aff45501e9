/*
 * Samples byte counters of the counted network interfaces on each Update, turns the change since
 * the previous sample into download and upload rates, and draws them at a fixed width. The
 * interface list is cached and rebuilt only when a network change event or a failed read sets the
 * dirty flag. Every rebuild drops the timing baseline, so the next sample only sets a new one.
 * NetCounters decides whether the counters come from a reflected 64-bit statistics call or from
 * the IPv4 statistics. The tooltip reads addresses, link speed and totals live from each cached
 * interface.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace StatBar.Modules
{
    // Down/up throughput aggregated over the interfaces that "count": online,
    // not a loopback and not a tunnel adapter.  Resolved lazily and re-resolved
    // whenever the system reports an address or availability change.
    internal sealed class NetworkModule : Module
    {
        private NetworkInterface[] interfaces = new NetworkInterface[0];
        /// <summary>
        /// Volatile because the NetworkChange handlers run on a thread other than the one calling
        /// Update; it starts true so the first Update builds the list.
        /// </summary>
        private volatile bool interfacesDirty = true;

        /// <summary>
        /// Previous summed counters and the UTC time they were taken; a default lastTime means
        /// there is no baseline, so no rate is computed.
        /// </summary>
        private long lastReceived, lastSent;
        private DateTime lastTime;
        /// <summary>
        /// Last computed rates, left unchanged by a sample that has no baseline.
        /// </summary>
        private double down, up;

        /// <summary>
        /// Measure and Draw reserve this template's width for each value, so the bar does not shift
        /// as the numbers change.
        /// </summary>
        private const string Template = "999 KB/s";

        public NetworkModule()
        {
            // The handlers only raise the flag; the list itself is rebuilt on the next Update.
            NetworkChange.NetworkAddressChanged += delegate { interfacesDirty = true; };
            NetworkChange.NetworkAvailabilityChanged += delegate { interfacesDirty = true; };
            // Sets the first baseline, so the first rate appears only on the following Update.
            Update();
        }

        private static bool Counts(NetworkInterface ni)
        {
            return ni.OperationalStatus == OperationalStatus.Up
                && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel;
        }

        public override void Update()
        {
            if (interfacesDirty)
            {
                // Cleared before enumerating, so a change event that arrives during the rebuild
                // sets it again and forces another pass.
                interfacesDirty = false;
                try
                {
                    interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(Counts).ToArray();
                }
                catch (NetworkInformationException)
                {
                    // With no readable list the sums are zero and the tooltip reports no active
                    // connection.
                    interfaces = new NetworkInterface[0];
                }
                // A counter sum over a different set of interfaces cannot be compared with the old
                // one.
                lastTime = default(DateTime);   // the next sample has no baseline
            }

            long received = 0, sent = 0;
            foreach (var ni in interfaces)
            {
                try
                {
                    long r, s;
                    NetCounters.Read(ni, out r, out s);
                    received += r;
                    sent += s;
                }
                catch (NetworkInformationException)
                {
                    // A failing interface adds nothing this round, so the partial sum gives no
                    // rate; it causes a rebuild, with a fresh baseline, on the next Update.
                    interfacesDirty = true;
                    lastTime = default(DateTime);
                }
            }

            // UTC keeps the elapsed time free of daylight-saving and time-zone jumps.
            DateTime now = DateTime.UtcNow;
            if (lastTime != default(DateTime))
            {
                // The measured elapsed time, not a nominal tick interval, goes to Calc.Rate along
                // with the old and new sums.
                double seconds = (now - lastTime).TotalSeconds;
                down = Calc.Rate(lastReceived, received, seconds);
                up = Calc.Rate(lastSent, sent, seconds);
            }
            lastReceived = received;
            lastSent = sent;
            lastTime = now;
        }

        public override int Measure(RenderContext rc)
        {
            // The gap between the halves is rc.S(8), the same value Draw adds.
            return rc.TextWidth("↓ ") + rc.TextWidth(Template)
                 + rc.S(8) + rc.TextWidth("↑ ") + rc.TextWidth(Template);
        }

        public override void Draw(RenderContext rc)
        {
            Rectangle b = Bounds;
            int valueWidth = rc.TextWidth(Template);

            int x = rc.DrawText("↓ ", b.Left, b, rc.Theme.Dim);
            rc.DrawText(Format.Rate(down), x, b, rc.Theme.Text);
            // The upload half starts at a fixed offset, the full template width past the download
            // value, not where that value's text actually ended.
            x += valueWidth + rc.S(8);
            x = rc.DrawText("↑ ", x, b, rc.Theme.Dim);
            rc.DrawText(Format.Rate(up), x, b, rc.Theme.Text);
        }

        public override string GetTooltip(Point p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Stahování: " + Format.Rate(down));
            sb.AppendLine("Odesílání: " + Format.Rate(up));

            if (interfaces.Length == 0)
                sb.Append("\nŽádné aktivní síťové připojení.");

            foreach (var ni in interfaces)
            {
                sb.Append("\n" + ni.Name + " – " + ni.Description);
                // A NetworkInformationException skips the rest of that interface's details and
                // leaves only its name line.
                try
                {
                    // Only IPv4 unicast addresses are listed, joined with commas; the line is
                    // omitted when there are none.
                    var ip = string.Join(", ", ni.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString()));
                    if (ip.Length > 0) sb.Append("\n    IP: " + ip);
                    // Speed is skipped when the interface reports zero or less.
                    if (ni.Speed > 0) sb.Append("   Rychlost: " + FormatLinkSpeed(ni.Speed));

                    long r, s;
                    // Cumulative totals, read directly here rather than taken from the sums cached
                    // by Update.
                    NetCounters.Read(ni, out r, out s);
                    sb.Append("\n    Přijato: " + Format.Bytes(r) + "   Odesláno: " + Format.Bytes(s));
                }
                catch (NetworkInformationException)
                {
                }
            }

            sb.Append("\n\nKlepnutím otevřete síťová připojení.");
            return sb.ToString();
        }

        private static string FormatLinkSpeed(long bitsPerSecond)
        {
            // Below 1 Gb/s the speed is shown in whole megabits, e.g. 100000000 gives "100 Mb/s".
            // Above that it gets one optional decimal, e.g. 2500000000 gives "2.5 Gb/s" and
            // 1000000000 gives "1 Gb/s". The decimal separator follows the current culture.
            if (bitsPerSecond < 1000000000)
                return string.Format("{0:0} Mb/s", bitsPerSecond / 1000000.0);
            return string.Format("{0:0.#} Gb/s", bitsPerSecond / 1000000000.0);
        }

        public override void OnClick(System.Windows.Forms.MouseEventArgs e, Point p)
        {
            // Runs the Control Panel with the Network Connections applet.
            Module.Open("control.exe", "ncpa.cpl");
        }
    }

    // The 64-bit statistics are looked up by reflection once, off the
    // per-second path; where the runtime lacks them the IPv4 counters are used.
    internal static class NetCounters
    {
        /// <summary>
        /// Looked up by name with no parameters. If it is absent, the chained null-conditionals
        /// leave both properties null and Read takes the IPv4 path.
        /// </summary>
        private static readonly MethodInfo GetIPStatistics =
            typeof(NetworkInterface).GetMethod("GetIPStatistics", Type.EmptyTypes);
        private static readonly PropertyInfo BytesReceived =
            GetIPStatistics?.ReturnType.GetProperty("BytesReceived");
        private static readonly PropertyInfo BytesSent =
            GetIPStatistics?.ReturnType.GetProperty("BytesSent");

        public static bool Has64BitCounters
        {
            // Both properties must be found; one alone does not enable the 64-bit path.
            get { return BytesReceived != null && BytesSent != null; }
        }

        public static void Read(NetworkInterface ni, out long received, out long sent)
        {
            if (Has64BitCounters)
            {
                object statistics;
                try
                {
                    // Reflection wraps exceptions thrown by the target in
                    // TargetInvocationException; inner exceptions other than
                    // NetworkInformationException stay wrapped and propagate.
                    statistics = GetIPStatistics.Invoke(ni, null);
                }
                catch (TargetInvocationException ex) when (ex.InnerException is NetworkInformationException neEx)
                {
                    throw neEx;   // unwrap so the caller's catch still sees it
                }
                // The casts unbox, so both properties must return long.
                received = (long)BytesReceived.GetValue(statistics, null);
                sent = (long)BytesSent.GetValue(statistics, null);
            }
            else
            {
                // IPv4-only statistics, read through the normal typed API.
                var statistics = ni.GetIPv4Statistics();
                received = statistics.BytesReceived;
                sent = statistics.BytesSent;
            }
        }
    }
}
