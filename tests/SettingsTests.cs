/*
 * Covers the stored configuration and its helpers: the defaults on first start, a round trip
 * through Save and Load, recovery from an unreadable file, Clone and CopyFrom, quick launch
 * display names, the auto start Run value and the error log. Each test starts with a fresh log so
 * that log assertions see only its own entries.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace StatBar.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            Support.NewLog();
        }

        [Fact]
        public void FirstStartGivesTheDefaults()
        {
            // A path in a new temporary directory has no file yet, so Load must return the
            // defaults.
            Settings s = Settings.Load(Path.Combine(Support.TempDir(), "settings.xml"));
            Assert.True(s.ShowQuickLaunch && s.ShowCpu && s.ShowCpuGraph && s.ShowMemory && s.ShowDisks && s.ShowNetwork
                        && s.ShowUptime && s.ShowBattery && s.ShowSearch && s.ShowClock);
            Assert.False(s.ShowRemovableDisks || s.ShowSeconds);
            Assert.Equal(BarEdge.Top, s.Edge);
            Assert.Equal("", s.Monitor);
            Assert.Equal(ThemeMode.System, s.Theme);
            Assert.Equal("https://www.google.com/search?q={q}", s.SearchUrl);
            Assert.Empty(s.QuickLaunch);
            // Every offered search engine URL has a {q} placeholder for the query.
            Assert.All(Settings.SearchEngines, e => Assert.Contains("{q}", e.Url));
        }

        [Fact]
        public void SaveCreatesTheFolderAndLoadReadsEverythingBack()
        {
            // The 'new' folder does not exist yet, so Save must create it.
            string path = Path.Combine(Support.TempDir(), "new", "settings.xml");
            var s = new Settings { ShowCpu = false, ShowSeconds = true, Edge = BarEdge.Bottom, Monitor = ":0.1", Theme = ThemeMode.Dark, SearchUrl = "https://s.example/?q={q}" };
            // Quotes and spaces in the arguments must survive the round trip.
            s.QuickLaunch.Add(new QuickLaunchItem { Path = "/usr/bin/tool", Arguments = "-x \"a b\"" });
            s.Save(path);
            Settings back = Settings.Load(path);
            Assert.False(back.ShowCpu);
            Assert.True(back.ShowSeconds);
            Assert.Equal(BarEdge.Bottom, back.Edge);
            Assert.Equal(":0.1", back.Monitor);
            Assert.Equal(ThemeMode.Dark, back.Theme);
            Assert.Equal("https://s.example/?q={q}", back.SearchUrl);
            Assert.Equal("-x \"a b\"", Assert.Single(back.QuickLaunch).Arguments);
        }

        [Fact]
        public void AFileThatCannotBeReadGivesTheDefaultsAndALogEntry()
        {
            string path = Path.Combine(Support.TempDir(), "settings.xml");
            // The root element is never closed and the boolean value is invalid, so loading fails;
            // the result falls back to the defaults and the failure is logged with the path.
            File.WriteAllText(path, "<Settings><ShowCpu>snad</ShowCpu>");
            Settings s = Settings.Load(path);
            Assert.True(s.ShowCpu);
            Assert.Contains("Nelze načíst nastavení " + path, Support.ReadLog());
        }

        [Fact]
        public void CloneIsIndependentAndCopyFromBringsEverythingBack()
        {
            var live = new Settings();
            live.QuickLaunch.Add(new QuickLaunchItem { Path = "a" });
            // The clone owns a separate quick launch list, so adding to it leaves the original
            // with one item.
            Settings copy = live.Clone();
            copy.QuickLaunch.Add(new QuickLaunchItem { Path = "b" });
            copy.ShowClock = false;
            copy.Edge = BarEdge.Bottom;
            copy.Theme = ThemeMode.Light;
            copy.Monitor = ":0.1";
            copy.SearchUrl = "x";
            Assert.Single(live.QuickLaunch);
            Assert.True(live.ShowClock);

            // CopyFrom brings over the list and every changed setting.
            live.CopyFrom(copy);
            Assert.Equal(2, live.QuickLaunch.Count);
            Assert.False(live.ShowClock);
            Assert.Equal(BarEdge.Bottom, live.Edge);
            Assert.Equal(ThemeMode.Light, live.Theme);
            Assert.Equal(":0.1", live.Monitor);
            Assert.Equal("x", live.SearchUrl);
        }

        [Fact]
        public void DisplayNameShowsFilesWithoutExtensionFoldersAndOtherTargetsAsTheyStand()
        {
            string dir = Support.TempDir();
            string file = Path.Combine(dir, "Poznámky.txt");
            File.WriteAllText(file, "");
            Assert.Equal("Poznámky", new QuickLaunchItem { Path = file }.DisplayName);
            // A trailing separator still gives the folder's own name, a URL is shown unchanged,
            // and ToString returns the full path.
            Assert.Equal(Path.GetFileName(dir), new QuickLaunchItem { Path = dir + "/" }.DisplayName);
            Assert.Equal("https://example.org/a.html", new QuickLaunchItem { Path = "https://example.org/a.html" }.DisplayName);
            Assert.Equal(file, new QuickLaunchItem { Path = file }.ToString());
        }

        [Fact]
        public void AutoStartWritesAndDeletesTheQuotedRunValue()
        {
            // The user's own setting is restored in finally.
            bool before = AutoStart.IsEnabled;
            try
            {
                AutoStart.Set(true);
                Assert.True(AutoStart.IsEnabled);
                // The Run value named StatBar holds the executable path in double quotes, so a
                // path with spaces still starts as one program.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("StatBar"));
                AutoStart.Set(false);
                Assert.False(AutoStart.IsEnabled);
            }
            finally { AutoStart.Set(before); }
        }

        [Fact]
        public void LogAppendsTimestampedEntriesAndNeverThrows()
        {
            Log.Error("první", new InvalidOperationException("A"));
            Log.Error("druhá", new ArgumentException("B"));
            string text = Support.ReadLog();
            // Each entry is a timestamp, two spaces and the message, then CRLF and the exception's
            // type and message; later entries follow earlier ones.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  první\r\nSystem.InvalidOperationException: A", text);
            Assert.True(text.IndexOf("druhá") > text.IndexOf("první"));
            // An unwritable path and then no path at all must both be ignored without an
            // exception.
            Log.FilePath = "/proc/statbar/none.log";
            Log.Error("nikam", new Exception());
            Log.FilePath = null;
            Log.Error("nikam", new Exception());
        }
    }
}
