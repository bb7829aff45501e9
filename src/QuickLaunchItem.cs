/*
 * One quick-launch entry, saved with the settings: a file, a folder or anything else the shell can
 * open (such as a URL), with optional arguments that come only from the settings file.
 */
using System.IO;

namespace StatBar
{
    public sealed class QuickLaunchItem
    {
        public string Path { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// The tooltip's first line: a file's name without its extension, a folder's name, or
        /// anything else as it stands.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (File.Exists(Path)) return System.IO.Path.GetFileNameWithoutExtension(Path);
                if (Directory.Exists(Path)) return new DirectoryInfo(Path).Name;
                return Path;
            }
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
