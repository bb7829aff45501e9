using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using StatBar.MonoHost;
using Xunit;

// The bar and its dialogs share one X connection and static state (Log, BarForm.Current).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatBar.Tests
{
    /// <summary>
    /// Runs the program's code the way the start command does: with the Mono replacements in place
    /// and the native stand-ins beside the assemblies.
    /// </summary>
    internal static class Support
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static Support()
        {
            MonoPatches.Install();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "statbar-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Points the log at a new file and returns its path.</summary>
        public static string NewLog()
        {
            Log.FilePath = Path.Combine(TempDir(), "StatBar.log");
            return Log.FilePath;
        }

        public static string ReadLog()
        {
            return File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : "";
        }

        public static void Pump(int milliseconds)
        {
            PumpUntil(() => false, milliseconds);
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(10);
            }
            return done();
        }

        public static T Get<T>(object target, string name)
        {
            Type type = target.GetType();
            while (type.GetField(name, Any) == null && type.GetProperty(name, Any) == null) type = type.BaseType;
            FieldInfo field = type.GetField(name, Any);
            return (T)(field != null ? field.GetValue(target) : type.GetProperty(name, Any).GetValue(target, null));
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Any).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target.GetType();
            MethodInfo method = null;
            for (; method == null; type = type.BaseType)
                method = type.GetMethods(Any).FirstOrDefault(m => m.Name == name && m.DeclaringType == type && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }

        /// <summary>
        /// Puts a script named program first on PATH, runs act and returns the arguments the
        /// script was started with, or null when it was not started.
        /// </summary>
        public static string Launched(string program, Action act)
        {
            string dir = TempDir(), output = Path.Combine(dir, "args.txt");
            string script = Path.Combine(dir, program);
            File.WriteAllText(script, "#!/bin/sh\necho \"$*\" > '" + output + "'\n");
            Process("chmod", "+x '" + script + "'");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                act();
                return PumpUntil(() => File.Exists(output) && File.ReadAllText(output).EndsWith("\n"))
                    ? File.ReadAllText(output).TrimEnd('\n') : null;
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        public static void Process(string file, string arguments)
        {
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>
        /// Runs act while a timer closes every message box it opens; returns how many appeared.
        /// </summary>
        public static int MessageBoxes(Action act)
        {
            int seen = 0;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        seen++;
                        f.Close();
                    }
                };
                timer.Start();
                act();
                Pump(200);
            }
            return seen;
        }

        /// <summary>A bar as Main starts it, shown and docked, with its settings file in a new folder.</summary>
        public static BarForm NewBar(Settings settings = null)
        {
            NewLog();
            string path = Path.Combine(TempDir(), "settings.xml");
            BarForm bar = new BarForm(path, settings ?? Settings.Load(path));
            bar.Show();
            // Mono learns the new size from X a moment after SetWindowPos, so the layout that fits it
            // comes with the first tick.
            PumpUntil(() => Get<int>(bar, "ticks") > 0);
            return bar;
        }

        public static string SettingsPath(BarForm bar)
        {
            return Get<string>(bar, "settingsPath");
        }

        /// <summary>
        /// The context menu that is open now. Menus are built on each click and kept nowhere, so
        /// they are found through Mono's list of tool strips.
        /// </summary>
        public static ContextMenuStrip OpenMenu()
        {
            var list = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Any).GetValue(null);
            lock (list)
                return list.Select(w => w.Target).OfType<ContextMenuStrip>().LastOrDefault(m => !m.IsDisposed && m.Visible);
        }

        public static ToolStripMenuItem Item(ToolStrip menu, string text)
        {
            return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }
    }
}
