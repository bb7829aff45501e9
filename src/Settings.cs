/*
 * Holds the user's choices and keeps them in an XML file. The bar keeps one live instance for its
 * whole life: the modules read it through lambdas, the settings dialog edits a Clone and CopyFrom
 * copies the result back. Load gives the defaults when the file is missing or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace StatBar
{
    public sealed class Settings
    {
        public bool ShowQuickLaunch = true;
        public bool ShowCpu = true;
        public bool ShowCpuGraph = true;
        public bool ShowMemory = true;
        public bool ShowDisks = true;
        public bool ShowRemovableDisks = false;
        public bool ShowNetwork = true;
        public bool ShowUptime = true;
        public bool ShowBattery = true;
        public bool ShowSearch = true;
        public bool ShowClock = true;
        public bool ShowSeconds = false;
        public BarEdge Edge = BarEdge.Top;
        /// <summary>
        /// A screen's DeviceName, or "" for the primary screen.
        /// </summary>
        public string Monitor = "";
        public ThemeMode Theme = ThemeMode.System;
        /// <summary>
        /// {q} stands for the query; the default is the dialog's fallback URL.
        /// </summary>
        public string SearchUrl = "https://www.google.com/search?q={q}";
        public List<QuickLaunchItem> QuickLaunch = new List<QuickLaunchItem>();

        /// <summary>
        /// The presets the settings dialog lists; each Url holds {q}.
        /// </summary>
        public static readonly SearchEngine[] SearchEngines =
        {
            new SearchEngine("Google", "https://www.google.com/search?q={q}"),
            new SearchEngine("Seznam", "https://search.seznam.cz/?q={q}"),
            new SearchEngine("Bing", "https://www.bing.com/search?q={q}"),
            new SearchEngine("DuckDuckGo", "https://duckduckgo.com/?q={q}"),
        };

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Settings));

        /// <summary>
        /// The copy gets its own quick-launch list, so the dialog never changes the live one.
        /// </summary>
        public Settings Clone()
        {
            Settings copy = (Settings)MemberwiseClone();
            copy.QuickLaunch = new List<QuickLaunchItem>(QuickLaunch);
            return copy;
        }

        public void CopyFrom(Settings other)
        {
            ShowQuickLaunch = other.ShowQuickLaunch;
            ShowCpu = other.ShowCpu;
            ShowCpuGraph = other.ShowCpuGraph;
            ShowMemory = other.ShowMemory;
            ShowDisks = other.ShowDisks;
            ShowRemovableDisks = other.ShowRemovableDisks;
            ShowNetwork = other.ShowNetwork;
            ShowUptime = other.ShowUptime;
            ShowBattery = other.ShowBattery;
            ShowSearch = other.ShowSearch;
            ShowClock = other.ShowClock;
            ShowSeconds = other.ShowSeconds;
            Edge = other.Edge;
            Monitor = other.Monitor;
            Theme = other.Theme;
            SearchUrl = other.SearchUrl;
            QuickLaunch = new List<QuickLaunchItem>(other.QuickLaunch);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path))
                Serializer.Serialize(writer, this);
        }

        public static Settings Load(string path)
        {
            if (!File.Exists(path)) return new Settings();
            try
            {
                using (StreamReader reader = new StreamReader(path))
                    return (Settings)Serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                // A damaged file must not keep the bar from starting.
                Log.Error("Nelze načíst nastavení " + path, ex);
                return new Settings();
            }
        }
    }

    public sealed class SearchEngine
    {
        public SearchEngine(string name, string url)
        {
            Name = name;
            Url = url;
        }

        public string Name { get; }
        public string Url { get; }
    }
}
