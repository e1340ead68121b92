/*
 * Holds the program's settings, with defaults set in field initializers, and reads and writes them
 * as one JSON object in a per-user application data folder through Json. Load starts from a fresh
 * instance and overwrites only the keys that are present and have the right JSON type. Save writes
 * all six keys every time, so a later Load restores each saved value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarriRo
{
    public class Config
    {
        public string Url = "wss://clip.sync-service.example/ws", Secret = "", Device = Environment.MachineName;
        public bool AutoSend = true, Notify = true, AutoStart;

        public static string Dir()
        {
            // CreateDirectory does nothing when the folder exists, so every caller, HistoryStore
            // included, gets a folder it can write to without checking first.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriRo");
            Directory.CreateDirectory(d);
            return d;
        }
        static string FilePath() { return Path.Combine(Dir(), "config.json"); }

        /// <summary>A missing or unreadable file, or a missing key, keeps the default.</summary>
        public static Config Load()
        {
            var c = new Config();
            try
            {
                // The catch below also covers a file whose top level is not an object, since this
                // cast throws.
                var m = (Dictionary<string, object>)Json.Parse(File.ReadAllText(FilePath(), Encoding.UTF8));
                object v;
                if (m.TryGetValue("url", out v) && v is string) c.Url = (string)v;
                if (m.TryGetValue("secret", out v) && v is string) c.Secret = (string)v;
                if (m.TryGetValue("device", out v) && v is string) c.Device = (string)v;
                // JSON booleans parse to bool, so a quoted "true" fails the type test and the
                // default stays.
                if (m.TryGetValue("autoSend", out v) && v is bool) c.AutoSend = (bool)v;
                if (m.TryGetValue("notify", out v) && v is bool) c.Notify = (bool)v;
                if (m.TryGetValue("autoStart", out v) && v is bool) c.AutoStart = (bool)v;
            }
            catch { }
            return c;
        }

        public void Save()
        {
            var m = new Dictionary<string, object>
            {
                { "url", Url }, { "secret", Secret }, { "device", Device },
                { "autoSend", AutoSend }, { "notify", Notify }, { "autoStart", AutoStart }
            };
            File.WriteAllText(FilePath(), Json.Write(m), Encoding.UTF8);
        }
    }
}
