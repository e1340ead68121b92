/*
 * End-to-end sync tests against a local server process, with Peer acting as a second member of the
 * room. They cover pushing by clipboard and by tray item, receiving and decrypting, history on
 * join, and clearing the room. xUnit builds a new instance for each test, so each test gets its
 * own server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GarriRo.Tests
{
    public class SyncTests : IDisposable
    {
        readonly Server _server = new Server();
        public void Dispose() { _server.Dispose(); }

        /// <summary>
        /// Reads the history on the calling thread, so tests call it through app.Wait or app.Ui,
        /// which run it on the UI thread.
        /// </summary>
        static bool Held(string text) { return HistoryStore.Items().Exists(i => i.Text == text); }

        [Fact]
        public void Send_AutoAndManualPushReachTheRoom()
        {
            using (var app = new App(_server.Url, "send-pass"))
            using (var peer = new Peer())
            {
                app.WaitOnline();
                app.Ui(() => Clipboard.SetText("auto text"));
                var clip = peer.Next("clip");
                // The Id and Ts passed to Decrypt only fill the result, so 0 works here; only Text
                // is checked.
                Assert.Equal("auto text", Crypto.Decrypt("send-pass", Json.Str(clip["blob"]), 0, 0).Text);
                app.Wait(() => Held("auto text"));

                // This tray item turns automatic sending off, so the next copy goes out only
                // through the manual push item, and the saved config must show AutoSend false.
                app.Click("自动推送本机复制");
                app.Ui(() => Clipboard.SetText("manual text"));
                app.Click("推送本机剪贴板");
                clip = peer.Next("clip");
                Assert.Equal("manual text", Crypto.Decrypt("send-pass", Json.Str(clip["blob"]), 0, 0).Text);
                app.Wait(() => Held("manual text"));
                Assert.False(Config.Load().AutoSend);
            }
        }

        [Fact]
        public void Receive_DecryptsIntoHistoryAndClipboard_DropsOtherPassphrase()
        {
            using (var app = new App(_server.Url, "recv-pass"))
            using (var peer = new Peer())
            {
                app.WaitOnline();
                // The blob made under another passphrase fails the tag check and is dropped, so
                // exactly one item is expected.
                peer.Push(Crypto.Encrypt("other-pass", "phone", 1, "not for us"));
                peer.Push(Crypto.Encrypt("recv-pass", "phone", 1, "from phone"));
                app.Wait(() => Held("from phone"));
                Assert.Equal("phone", app.Ui(() => HistoryStore.Items()[0].Dev));
                Assert.Single(app.Ui(() => HistoryStore.Items()));
                Assert.Equal("from phone", app.Ui(() => Clipboard.GetText()));
            }
        }

        [Fact]
        public void Welcome_SyncsHistoryAndOnlineCount_ErrKeepsLink()
        {
            App.Reset(_server.Url, "room-pass");
            // Peer joins the room of Program.Cfg, so that field is set from the saved config
            // before the program runs.
            Program.Cfg = Config.Load();
            using (var peer = new Peer())
            {
                peer.Push(Crypto.Encrypt("room-pass", "phone", 1, "before start"));
                // Waiting for the server's ok makes sure the clip is stored before the program
                // joins, so it can only come through the welcome history.
                peer.Next("ok");
                using (var app = new App(_server.Url, "room-pass"))
                {
                    app.Wait(() => Held("before start"));
                    // Two online means the peer plus the program.
                    app.Wait(() => app.Tray.Text == "G的剪贴板 · 已连接 · 在线 2 台");

                    // An 800,000-character clip is expected to draw an err message, which the
                    // program logs to debug.log; the next clip still arriving shows the link was
                    // kept.
                    app.Ui(() => Clipboard.SetText(new string('x', 800000)));
                    App.Until(() => File.ReadAllText(Path.Combine(Config.Dir(), "debug.log")).Contains("msg type=err"));
                    app.Ui(() => Clipboard.SetText("after err"));
                    app.Wait(() => Held("after err"));
                }
            }
        }

        [Fact]
        public void ClearCloudHistory_EmptiesTheRoom()
        {
            using (var app = new App(_server.Url, "clear-pass"))
            {
                app.WaitOnline();
                app.Ui(() => Clipboard.SetText("to clear"));
                app.Wait(() => Held("to clear"));
                string result = null;
                var clear = typeof(MainForm).GetMethod("ClearCloudHistory", BindingFlags.NonPublic | BindingFlags.Instance);
                // ClearCloudHistory is private, so reflection calls it with a callback that
                // receives the result message.
                app.Ui(() => clear.Invoke(app.Main, new object[] { new Action<string>(s => result = s) }));
                App.Until(() => result != null);
                Assert.Equal("云端历史已清空", result);
                using (var peer = new Peer())
                    Assert.Empty((List<object>)peer.Next("welcome")["hist"]);
            }
        }
    }
}
