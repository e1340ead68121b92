using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarriRo.Tests
{
    /// <summary>
    /// Runs Program.Main on a UI thread of its own, with the config folder under a fresh temp folder
    /// (ApplicationData follows XDG_CONFIG_HOME under Mono).
    /// </summary>
    public sealed class App : IDisposable
    {
        public readonly MainForm Main;
        readonly Thread _ui;

        static App() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "garriro-tests-" + Guid.NewGuid().ToString("N"))); }

        /// <summary>Empties the config folder and writes a config with this address and passphrase.</summary>
        public static void Reset(string url, string secret)
        {
            foreach (var f in Directory.GetFiles(Config.Dir())) File.Delete(f);
            new Config { Url = url, Secret = secret }.Save();
        }

        public App(string url, string secret)
        {
            Reset(url, secret);
            _ui = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
            _ui.IsBackground = true; // a hung loop must not keep the test host alive
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            Until(() => { var m = Field<MainForm>(typeof(Program), null, "_main"); return m != null && m.IsHandleCreated; });
            Main = Field<MainForm>(typeof(Program), null, "_main");
            Ui(() => 0); // Load has run once the loop answers.
        }

        public T Ui<T>(Func<T> f) { return (T)Main.Invoke(f); }
        public void Ui(Action a) { Main.Invoke(a); }
        public T Field<T>(string name) { return Field<T>(typeof(MainForm), Main, name); }
        public NotifyIcon Tray { get { return Field<NotifyIcon>("_tray"); } }

        /// <summary>Clicks the tray menu item whose text starts with this.</summary>
        public void Click(string text)
        {
            Ui(() =>
            {
                foreach (ToolStripItem it in Tray.ContextMenuStrip.Items)
                    if (it.Text.StartsWith(text)) { it.PerformClick(); return; }
                throw new ArgumentException(text);
            });
        }

        public void Dispose()
        {
            try { Ui(() => Application.Exit()); } catch (ObjectDisposedException) { }
            _ui.Join(10000);
        }

        public static T Field<T>(Type t, object o, string name) { return (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(o); }

        public static void Until(Func<bool> cond, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
                Thread.Sleep(50);
            }
        }
    }
}
