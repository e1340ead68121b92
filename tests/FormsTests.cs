/*
 * UI tests that drive the settings window, the history window, the auto-start item and the about
 * box of a running program through App. They read private fields by reflection and click controls
 * on the UI thread. Each App starts from a fresh config, and Closed points the offline runs at
 * loopback port 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GarriRo.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// RunKey is the per-user registry key that auto-start writes the program's value into.
        /// </summary>
        const string Closed = "ws://127.0.0.1:1/ws", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Looks the field up on the runtime type of o.
        /// </summary>
        static T Field<T>(object o, string name) { return App.Field<T>(o.GetType(), o, name); }

        [Fact]
        public void Settings_GeneratesRefusesBadInputAndSaves()
        {
            using (var server = new Server())
            using (var app = new App(Closed, ""))
            {
                // With an empty passphrase the program opens the settings window at start, so
                // exactly one is expected.
                var form = app.Ui(() => Application.OpenForms.OfType<SettingsForm>().Single());
                TextBox secret = Field<TextBox>(form, "_secret"), url = Field<TextBox>(form, "_url"), device = Field<TextBox>(form, "_device");
                Button ok = App.Find<Button>(form, "保存并重连");
                app.Ui(() => App.Find<Button>(form, "生成").PerformClick());
                // The expected pattern is gz- followed by three groups of five characters, drawn
                // from lowercase letters and digits without i, l, o, 0 and 1.
                Assert.Matches("^gz-[a-hjkmnp-z2-9]{5}-[a-hjkmnp-z2-9]{5}-[a-hjkmnp-z2-9]{5}$", app.Ui(() => secret.Text));

                app.Ui(() => secret.Text = " 12345 ");
                // A digits-only passphrase padded with spaces is expected to be refused with a
                // modal box, whose caption Answer returns.
                Assert.Equal("提示", app.Answer(() => ok.PerformClick(), DialogResult.OK));
                app.Ui(() => { secret.Text = "good-pass"; url.Text = "http://127.0.0.1/ws"; });
                // An http address is refused the same way, and since nothing was saved the stored
                // passphrase stays empty.
                Assert.Equal("提示", app.Answer(() => ok.PerformClick(), DialogResult.OK));
                Assert.Equal("", Config.Load().Secret);

                string room = Crypto.RoomId("good-pass");
                // Seeds a stale item in the good-pass room's file, then loads another room so the
                // item exists only on disk.
                app.Ui(() => { HistoryStore.Load(room); HistoryStore.Add(new ClipItem { Id = 1, Text = "stale" }); HistoryStore.Load(Crypto.RoomId("")); });
                // A blank device name is expected to fall back to the machine name when saving.
                app.Ui(() => { url.Text = server.Url; device.Text = "  "; ok.PerformClick(); });
                var c = Config.Load();
                Assert.Equal(new[] { "good-pass", server.Url, Environment.MachineName }, new[] { c.Secret, c.Url, c.Device });
                app.WaitOnline();
                // Once the program is online with the new passphrase, the seeded room is expected
                // to hold nothing, so saving must discard the stale item.
                Assert.Empty(app.Ui(() => { HistoryStore.Load(room); return HistoryStore.Items(); }));
            }
        }

        [Fact]
        public void HistoryWindow_ListsSearchesCopiesDeletesAndClears()
        {
            using (var app = new App(Closed, "hist-pass"))
            {
                app.Ui(() =>
                {
                    // The Ids are added out of order so the test can check that the list shows
                    // newest first: 3, 2, 1.
                    HistoryStore.Add(new ClipItem { Id = 1, Ts = 1, Dev = "pc", Text = "Alpha one" });
                    HistoryStore.Add(new ClipItem { Id = 3, Ts = 3, Dev = "pc", Text = "alpha three" });
                    HistoryStore.Add(new ClipItem { Id = 2, Ts = 2, Dev = "pc", Text = "beta" });
                });
                app.Click("📋 剪贴板历史");
                var form = app.Ui(() => Application.OpenForms.OfType<HistoryForm>().Single());
                var lv = Field<ListView>(form, "_lv");
                Func<string[]> rows = () => app.Ui(() => lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToArray());
                Func<string[]> stored = () => app.Ui(() => { HistoryStore.Load(Crypto.RoomId("hist-pass")); return HistoryStore.Items().Select(i => i.Text).ToArray(); });
                app.Wait(() => lv.Items.Count == 3);
                Assert.Equal(new[] { "alpha three", "beta", "Alpha one" }, rows());

                // Searching is expected to ignore case, so "ALPHA" keeps both alpha rows.
                app.Ui(() => Field<TextBox>(form, "_search").Text = "ALPHA");
                app.Wait(() => lv.Items.Count == 2);
                Assert.Equal(new[] { "alpha three", "Alpha one" }, rows());

                // Row 1 of the filtered view is "Alpha one"; deleting it must also remove Id 1
                // from the room's file.
                app.Ui(() => { lv.Items[1].Selected = true; App.Find<Button>(form, "复制选中").PerformClick(); });
                Assert.Equal("Alpha one", app.Ui(() => Clipboard.GetText()));
                app.Ui(() => App.Find<Button>(form, "删除选中").PerformClick());
                app.Wait(() => lv.Items.Count == 1);
                Assert.Equal(new[] { "alpha three", "beta" }, stored());

                // Clearing asks for confirmation through a modal box, and OK confirms it.
                Assert.Equal("清空本地", app.Answer(() => App.Find<Button>(form, "清空本地").PerformClick(), DialogResult.OK));
                app.Wait(() => lv.Items.Count == 0);
                Assert.Empty(stored());
            }
        }

        [Fact]
        public void AutoStart_TrayItemAndSettingsSetAndRemoveRunValue()
        {
            // Creating the Run key first keeps the value reads below from failing on a missing
            // key.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            Func<object> run = () => { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k.GetValue("GarriRo"); };
            using (var app = new App(Closed, "auto-pass"))
            {
                // The expected Run value is the executable path wrapped in double quotes.
                string quoted = "\"" + app.Ui(() => Application.ExecutablePath) + "\"";
                app.Click("开机自启");
                Assert.Equal(quoted, run());
                Assert.True(Config.Load().AutoStart);
                app.Click("开机自启");
                Assert.Null(run());

                app.Click("⚙ 设置…");
                var form = app.Ui(() => Application.OpenForms.OfType<SettingsForm>().Single());
                // The settings checkbox is expected to write the same Run value as the tray item.
                app.Ui(() => { Field<CheckBox>(form, "_autoStart").Checked = true; App.Find<Button>(form, "保存并重连").PerformClick(); });
                Assert.Equal(quoted, run());
                app.Click("开机自启");
                Assert.Null(run());
            }
        }

        [Fact]
        public void AboutBox_CloseOnlyHides_ExitStopsEverything()
        {
            using (var server = new Server())
            using (var app = new App(server.Url, "exit-pass"))
            {
                // The about box is modal; OK closes it before the test waits for the program to go
                // online.
                Assert.Equal("关于 G的剪贴板", app.Answer(() => app.Item("ℹ 关于").PerformClick(), DialogResult.OK));
                app.WaitOnline();
                using (var peer = new Peer()) // joins after the program, so the next "online" is the one its exit sends
                {
                    peer.Next("welcome");

                    app.Ui(() => app.Main.Close());
                    // Closing the main window is expected to hide it without disposing it, while
                    // the tray icon stays.
                    Assert.False(app.Ui(() => app.Main.IsDisposed || app.Main.Visible));
                    Assert.True(app.Ui(() => app.Tray.Visible));

                    app.Click("❌ 退出");
                    Assert.True(app.Ended());
                    Assert.False(app.Tray.Visible);
                    // After the exit the peer's online list holds one name, its own, so the
                    // program has left the room.
                    Assert.Single((List<object>)peer.Next("online")["names"]);
                }
            }
        }
    }
}
