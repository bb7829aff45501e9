/*
 * Checks the pure calculation and formatting helpers with fixed inputs, so each expected value can
 * be traced by hand: bar rectangles, CPU share, slot layout, transfer rates, search URLs, unit
 * formatting, ISO weeks, settings targets by Windows version and theme levels. Slots turns a
 * layout into X+Width strings so that a whole arrangement is compared in one assertion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace StatBar.Tests
{
    public class RuleTests
    {
        private static List<int> L(params int[] v) { return v.ToList(); }

        private static IEnumerable<string> Slots(List<Slot> slots)
        {
            return slots.Select(s => s.X + "+" + s.Width);
        }

        [Fact]
        public void BarRectanglesKeepToTheChosenEdge()
        {
            // A monitor left of the primary one, at negative X and Y 100: Top starts at 100,
            // Bottom at 100 + 1080 − 30 = 1150.
            var monitor = new Rectangle(-1920, 100, 1920, 1080);
            Assert.Equal(new Rectangle(-1920, 100, 1920, 30), Calc.ProposedBarRect(monitor, BarEdge.Top, 30));
            Assert.Equal(new Rectangle(-1920, 1150, 1920, 30), Calc.ProposedBarRect(monitor, BarEdge.Bottom, 30));
            // A shell that moved or stretched the proposal: the edge side stays, the height comes back.
            var granted = Rectangle.FromLTRB(-1920, 140, 0, 200);
            // Top keeps the granted top of 140; Bottom keeps the granted bottom of 200 and so
            // starts at 170.
            Assert.Equal(new Rectangle(-1920, 140, 1920, 30), Calc.FitToEdge(granted, BarEdge.Top, 30));
            Assert.Equal(new Rectangle(-1920, 170, 1920, 30), Calc.FitToEdge(granted, BarEdge.Bottom, 30));
        }

        [Fact]
        public void CpuUsageIsTheBusyShareOfKernelAndUserTime()
        {
            // 100 ticks passed (kernel 60 of which idle 40, user 40): 60 busy.
            Assert.Equal(60, Calc.CpuUsage(1000, 5000, 3000, 1040, 5060, 3040), 6);
            // No elapsed ticks give 0, and so does idle time growing by more than the total, as
            // with 100 idle ticks out of 50.
            Assert.Equal(0, Calc.CpuUsage(1000, 5000, 3000, 1000, 5000, 3000));
            Assert.Equal(0, Calc.CpuUsage(1000, 5000, 3000, 1100, 5050, 3000));
        }

        [Fact]
        public void ArrangePlacesBothSidesHalfAGapInAndGivesWayToTheRight()
        {
            // Left slots start at 8, half of 16, and each next one a gap later: 8+50 ends at 58,
            // so the next starts at 74; that zero width takes no gap, so 30 also starts at 74.
            // Right: 24 ends at 992 (1000 − 8) and so starts at 968, then 968 − 16 − 100 = 852.
            Assert.Equal(new[] { "8+50", "74+0", "74+30", "852+100", "968+24" },
                Slots(Calc.Arrange(1000, L(50, 0, 30), L(100, 24), 16)));
            // Zero widths on the right take no gap either.
            Assert.Equal(new[] { "8+40", "126+0", "142+50", "192+0" },
                Slots(Calc.Arrange(200, L(40), L(0, 50, 0), 16)));
            // Too narrow for both: the right side stays, and left slots end a gap before it.
            Assert.Equal(new[] { "8+40", "64+62", "180+-54", "142+50" },
                Slots(Calc.Arrange(200, L(40, 100, 20), L(50), 16)));
            // In the narrow case the left slots still advance by their requested widths (64 + 100
            // + 16 = 180) while their widths are cut to end at 126, a gap before the right slot at
            // 142; a lone left slot wider than the bar is cut to end at 992.
            Assert.Equal(new[] { "8+984" }, Slots(Calc.Arrange(1000, L(2000), L(), 16)));
        }

        [Fact]
        public void RateIsZeroWithoutTimeOrAfterACounterReset()
        {
            // (2024 − 1000) / 2 s = 512; zero elapsed time and a counter that went down both give
            // 0.
            Assert.Equal(512, Calc.Rate(1000, 2024, 2));
            Assert.Equal(0, Calc.Rate(1000, 2024, 0));
            Assert.Equal(0, Calc.Rate(5000, 100, 1));
        }

        [Fact]
        public void SearchUrlEscapesTheTrimmedTextIntoTheTemplate()
        {
            // The search text is trimmed, escaped and put in place of every {q}; a template
            // without {q} gets the text appended.
            Assert.Equal("https://s.example/?q=a%26b%20c&again=a%26b%20c", Calc.SearchUrl("https://s.example/?q={q}&again={q}", "  a&b c "));
            Assert.Equal("https://s.example/find?text=p%C5%99%C3%ADklad", Calc.SearchUrl("https://s.example/find?text=", "příklad"));
        }

        [Fact]
        public void FormatsKeepWithinTheirTemplates()
        {
            // The invariant culture fixes the decimal point in the expected strings; the thread's
            // culture is set back in finally.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("37 %", Format.Percent(37.4));
                Assert.Equal("100 %", Format.Percent(99.6));
                Assert.Equal("512 B", Format.Bytes(512));
                Assert.Equal("1.5 GB", Format.Bytes(1.5 * 1024 * 1024 * 1024));
                Assert.Equal("238 GB", Format.Bytes(238.2 * 1024 * 1024 * 1024));
                // Values are rounded to the shown precision before the text is chosen: 9.97 KB
                // becomes 10 KB with no decimal, and 999.7 KB moves up to 1.0 MB; TB is the
                // largest unit.
                Assert.Equal("10 KB", Format.Bytes(9.97 * 1024));
                Assert.Equal("1.0 MB", Format.Bytes(999.7 * 1024));
                Assert.Equal("2048 TB", Format.Bytes(2048.0 * 1024 * 1024 * 1024 * 1024));
                Assert.Equal("999 KB/s", Format.Rate(998.9 * 1024));
                // Rates must never be longer than eight characters.
                Assert.All(new[] { 0, 9.96, 999.4, 999.6 * 1024, 12e6, 1e9 }, v => Assert.True(Format.Rate(v).Length <= "999 KB/s".Length, Format.Rate(v)));
                Assert.Equal("1 h 25 min", Format.Duration(TimeSpan.FromMinutes(85)));
                // Durations drop partial minutes, and uptime drops seconds.
                Assert.Equal("40 min", Format.Duration(TimeSpan.FromMinutes(40.5)));
                Assert.Equal("3 d 04:12", Format.Uptime(new TimeSpan(3, 4, 12, 59)));
                Assert.Equal("0 d 00:05", Format.Uptime(TimeSpan.FromMinutes(5)));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void IsoWeekBelongsToTheYearOfItsThursday()
        {
            // 1 January 2021 is a Friday, so it belongs to week 53 of 2020; 30 December 2024 is a
            // Monday in the week that holds 2 January 2025, so it is week 1.
            Assert.Equal(53, Format.IsoWeek(new DateTime(2021, 1, 1)));
            Assert.Equal(1, Format.IsoWeek(new DateTime(2024, 12, 30)));
            Assert.Equal(1, Format.IsoWeek(new DateTime(2026, 1, 1)));
            Assert.Equal(51, Format.IsoWeek(new DateTime(2026, 12, 15)));
        }

        [Fact]
        public void SettingsPagesFollowTheWindowsVersion()
        {
            var win7 = new Version(6, 1, 7601);
            var win8 = new Version(6, 2, 9200);
            var win10 = new Version(10, 0, 19045);
            // Before version 10 the applets start through control.exe; on 10 the ms-settings URIs
            // carry no arguments, hence the trailing space.
            Assert.Equal("control.exe powercfg.cpl", Text(Platform.PowerSettings(win7)));
            Assert.Equal("control.exe timedate.cpl", Text(Platform.DateTimeSettings(win8)));
            Assert.Equal("ms-settings:powersleep ", Text(Platform.PowerSettings(win10)));
            Assert.Equal("ms-settings:dateandtime ", Text(Platform.DateTimeSettings(win10)));
            // Fast startup is reported for 6.2 and 10 but not for 6.1.
            Assert.False(Platform.HasFastStartup(win7));
            Assert.True(Platform.HasFastStartup(win8));
            Assert.True(Platform.HasFastStartup(win10));
        }

        private static string Text(ShellTarget t)
        {
            return t.Target + " " + t.Arguments;
        }

        [Fact]
        public void LoadColoursMarkWarningAndCriticalLevels()
        {
            Theme theme = Theme.Create(ThemeMode.Light);
            // Below 80 the accent is used, from 80 on the warning colour, and 92 already counts as
            // critical.
            Assert.Equal(theme.Accent, theme.ForLevel(79.9));
            Assert.Equal(theme.Warning, theme.ForLevel(80));
            Assert.Equal(theme.Critical, theme.ForLevel(92));
            Assert.Equal(Color.FromArgb(32, 32, 32), Theme.Create(ThemeMode.Dark).Back);
        }
    }
}
