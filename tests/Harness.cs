using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarriRo.Tests
{
    /// <summary>The sync service stand-in (stubs/server) on a free loopback port.</summary>
    public sealed class Server : IDisposable
    {
        public readonly string Url;
        readonly Process _node;

        public Server()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/server/server.js"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            var psi = new ProcessStartInfo("node", "stubs/server/server.js") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["PORT"] = port.ToString();
            _node = Process.Start(psi);
            _node.StandardOutput.ReadLine(); // listening
            Url = "ws://127.0.0.1:" + port + "/ws";
        }

        public void Dispose() { _node.Kill(); _node.WaitForExit(); }
    }

    /// <summary>A second link to the room of Program.Cfg, through the program's own WsClient.</summary>
    public sealed class Peer : IDisposable
    {
        readonly WsClient _ws = new WsClient();
        readonly BlockingCollection<Dictionary<string, object>> _got = new BlockingCollection<Dictionary<string, object>>();

        public Peer()
        {
            string state = null;
            _ws.OnState = s => state = s;
            _ws.OnMessage = _got.Add;
            _ws.Start();
            App.Until(() => state == "online");
        }

        public void Push(string blob) { _ws.Send(new Dictionary<string, object> { { "type", "push" }, { "blob", blob } }); }

        public Dictionary<string, object> Next(string type)
        {
            Dictionary<string, object> m;
            do Assert.True(_got.TryTake(out m, 15000), "no " + type); while (Json.Str(m["type"]) != type);
            return m;
        }

        public void Dispose() { _ws.Stop(); }
    }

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
            // Derives the key up front: deriving takes over a second under Mono, and on the first copy it would
            // hold the UI thread past the 1500 ms guard, so the copy's repeated update messages would push again.
            Crypto.Encrypt(secret, "", 0, "");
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
        public void Wait(Func<bool> cond) { Until(() => Ui(cond)); }
        public void WaitOnline() { Wait(() => Field<string>("_state") == "online"); }
        public T Field<T>(string name) { return Field<T>(typeof(MainForm), Main, name); }
        public NotifyIcon Tray { get { return Field<NotifyIcon>("_tray"); } }

        /// <summary>The tray menu item whose text starts with this.</summary>
        public ToolStripItem Item(string text)
        {
            foreach (ToolStripItem it in Tray.ContextMenuStrip.Items)
                if (it.Text.StartsWith(text)) return it;
            throw new ArgumentException(text);
        }
        public void Click(string text) { Ui(() => Item(text).PerformClick()); }

        /// <summary>Starts a on the UI thread, answers the modal box it opens and gives its caption.</summary>
        public string Answer(Action a, DialogResult result)
        {
            Main.BeginInvoke(a);
            Form box = null;
            Until(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal))) != null);
            Ui(() => box.DialogResult = result);
            return box.Text;
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>True once Program.Main has returned.</summary>
        public bool Ended() { return _ui.Join(10000); }

        public void Dispose()
        {
            try { Ui(() => Application.Exit()); } catch (InvalidOperationException) { }
            Ended();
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
