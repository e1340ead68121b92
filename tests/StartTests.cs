/*
 * Checks both startup paths: with a passphrase the tray shows a disconnected state and no settings
 * window opens, and without one the settings window opens.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarriRo.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithPassphrase_LoadsRoomAndStartsSocket()
        {
            using (var app = new App("ws://127.0.0.1:1/ws", "secret-one"))
            {
                Assert.True(app.Ui(() => app.Tray.Visible));
                // The loopback port 1 address is expected to stay unreachable, so the tray text
                // settles on its not-connected caption.
                App.Until(() => app.Ui(() => app.Tray.Text) == "G的剪贴板 · 未连接");
                Assert.False(app.Ui(() => Application.OpenForms.OfType<SettingsForm>().Any()));
            }
        }

        [Fact]
        public void WithoutPassphrase_OpensSettings()
        {
            using (var app = new App("ws://127.0.0.1:1/ws", ""))
                Assert.Equal("G的剪贴板 · 设置", app.Ui(() => Application.OpenForms.OfType<SettingsForm>().Single().Text));
        }
    }
}
