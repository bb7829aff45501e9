/*
 * Stand-in host for running the bar under Mono on Linux: installs MonoPatches, then runs the
 * bar's own Main.
 */
using System;

namespace StatBar.MonoHost
{
    internal static class HostProgram
    {
        [STAThread]
        private static void Main()
        {
            MonoPatches.Install();
            typeof(Settings).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
