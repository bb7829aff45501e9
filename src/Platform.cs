/*
 * Knows which Windows version runs and where its settings pages are: the Settings app from
 * Windows 10 on, the Control Panel applets before it.
 */
using System;

namespace StatBar
{
    internal sealed class ShellTarget
    {
        public ShellTarget(string target, string arguments = null)
        {
            Target = target;
            Arguments = arguments;
        }

        public string Target { get; }
        public string Arguments { get; }
    }

    internal static class Platform
    {
        private static readonly Version Windows8 = new Version(6, 2);

        /// <summary>
        /// Reports 10.0 on Windows 10 and 11 only because the application manifest declares them.
        /// </summary>
        public static Version Current
        {
            get { return Environment.OSVersion.Version; }
        }

        public static ShellTarget PowerSettings(Version p)
        {
            return p.Major >= 10 ? new ShellTarget("ms-settings:powersleep") : new ShellTarget("control.exe", "powercfg.cpl");
        }

        public static ShellTarget DateTimeSettings(Version p)
        {
            return p.Major >= 10 ? new ShellTarget("ms-settings:dateandtime") : new ShellTarget("control.exe", "timedate.cpl");
        }

        public static bool HasFastStartup(Version p)
        {
            return p >= Windows8;
        }
    }
}
