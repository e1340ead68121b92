/*
 * Runs a single-instance Windows Forms clipboard client and provides its settings dialog. Main
 * sets the allowed TLS versions, takes a named mutex, loads the shared configuration into
 * Program.Cfg and then runs MainForm. SettingsForm reads and writes that same Cfg object. On save
 * it persists the configuration, applies auto-start and resets history when the derived room
 * changes. It then calls Program.Reconnect, which only reaches the main form after Main has
 * created it.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarriRo
{
    internal static class Program
    {
        /// <summary>
        /// Shared mutable configuration; SettingsForm reads it in its constructor, so Main must
        /// load it before any settings dialog opens.
        /// </summary>
        public static Config Cfg;
        private static MainForm _main;

        [STAThread]
        private static void Main(string[] args)
        {
            // Any exception from setting these protocol flags is swallowed, leaving the previous
            // protocol setting in place.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.ServerCertificateValidationCallback = null; // 走系统 CA 校验

            bool created;
            // Only the first process to create this named mutex gets created == true; later
            // launches return at once, and the mutex stays held until Application.Run returns.
            using (var mutex = new Mutex(true, "GarriRo_SingleInstance_2026", out created))
            {
                if (!created) return;
                Cfg = Config.Load();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                _main = new MainForm();
                Application.Run(_main);
            }
        }

        /// <summary>
        /// Both hooks do nothing until _main is assigned in Main.
        /// </summary>
        public static void Reconnect() { if (_main != null) _main.RestartWs(); }
        public static void SetClipboardFromOutside(string text) { if (_main != null) _main.ApplyClipboard(text); }
    }

    /// <summary>设置对话框</summary>
    public class SettingsForm : Form
    {
        private TextBox _url, _secret, _device;
        private CheckBox _autoStart, _notify, _autoSend;

        public SettingsForm()
        {
            Text = "G的剪贴板 · 设置";
            Size = new Size(460, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            var lbl1 = new Label { Text = "服务地址", Left = 18, Top = 18, Width = 90 };
            _url = new TextBox { Left = 112, Top = 15, Width = 310, Text = Program.Cfg.Url };

            var lbl2 = new Label { Text = "配对口令", Left = 18, Top = 52, Width = 90 };
            _secret = new TextBox { Left = 112, Top = 49, Width = 200, Text = Program.Cfg.Secret };
            var gen = new Button { Text = "生成", Left = 322, Top = 47, Width = 50 };
            var show = new Button { Text = "显示", Left = 377, Top = 47, Width = 45 };
            // The secret box is masked only when a secret is already stored; an empty secret
            // starts visible.
            _secret.UseSystemPasswordChar = Program.Cfg.Secret.Length > 0;
            gen.Click += delegate
            {
                // The result is "gz-" plus three hyphen-joined groups of five characters, such as
                // gz-abcde-fghjk-mnpqr, for 21 characters in all.
                string alpha = "abcdefghjkmnpqrstuvwxyz23456789", pwd = "gz-";
                // With a 31-character alphabet, 256 % 31 = 8, so limit = 248 = 8 × 31; rejecting
                // bytes 248 to 255 makes every character equally likely.
                int limit = 256 - (256 % alpha.Length);
                var buf = new byte[1];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 5; j++)
                        {
                            // Draws again until the byte falls below limit, so a bad byte is never
                            // reduced with the modulo.
                            do { rng.GetBytes(buf); } while (buf[0] >= limit);
                            pwd += alpha[buf[0] % alpha.Length];
                        }
                        if (i < 2) pwd += '-';
                    }
                }
                _secret.Text = pwd;
                // The new secret is unmasked so the user can read or copy it.
                _secret.UseSystemPasswordChar = false;
            };
            show.Click += delegate { _secret.UseSystemPasswordChar = !_secret.UseSystemPasswordChar; };

            var lbl3 = new Label { Text = "本机名称", Left = 18, Top = 86, Width = 90 };
            _device = new TextBox { Left = 112, Top = 83, Width = 200, Text = Program.Cfg.Device };

            _autoSend = new CheckBox { Text = "自动推送本机复制（推荐）", Left = 112, Top = 118, Width = 260, Checked = Program.Cfg.AutoSend };
            _notify = new CheckBox { Text = "收到新内容时气泡提醒", Left = 112, Top = 144, Width = 260, Checked = Program.Cfg.Notify };
            _autoStart = new CheckBox { Text = "开机自启", Left = 112, Top = 170, Width = 260, Checked = Program.Cfg.AutoStart };

            var tip = new Label
            {
                Text = "同一口令的设备才互相同步。口令请勿外传；\n内容端到端加密，服务器无法看到明文。",
                Left = 112, Top = 198, Width = 320, ForeColor = Color.Gray, Height = 40
            };

            var ok = new Button { Text = "保存并重连", Left = 112, Top = 244, Width = 120 };
            var cancel = new Button { Text = "取消", Left = 244, Top = 244, Width = 80, DialogResult = DialogResult.Cancel };

            ok.Click += delegate
            {
                // Only the trimmed secret and URL are validated; a failed check keeps the dialog
                // open and changes nothing.
                string sec = _secret.Text.Trim(), url = _url.Text.Trim();
                if (sec.Length < 6) { MessageBox.Show("配对口令至少 6 位。", "提示"); return; }
                if (!url.StartsWith("ws://") && !url.StartsWith("wss://")) { MessageBox.Show("服务地址要以 ws:// 或 wss:// 开头。", "提示"); return; }

                // This is computed before Cfg.Secret is overwritten; two secrets that give the
                // same RoomId count as unchanged.
                bool secretChanged = Crypto.RoomId(sec) != Crypto.RoomId(Program.Cfg.Secret);
                Program.Cfg.Url = url;
                Program.Cfg.Secret = sec;
                // A blank device name falls back to the machine name.
                Program.Cfg.Device = _device.Text.Trim().Length > 0 ? _device.Text.Trim() : Environment.MachineName;
                Program.Cfg.AutoSend = _autoSend.Checked;
                Program.Cfg.Notify = _notify.Checked;
                Program.Cfg.AutoStart = _autoStart.Checked;
                Program.Cfg.Save();
                MainForm.SetAutoStart(Program.Cfg.AutoStart);
                if (secretChanged) HistoryStore.ResetFor(Crypto.RoomId(sec)); // 口令变更 → 换账户
                // Reconnecting comes after every Cfg field is updated and saved, so the new
                // connection sees the new settings.
                Program.Reconnect();
                Close();
            };
            // The cancel button's DialogResult closes the dialog without saving, and Escape
            // triggers it as well.
            CancelButton = cancel;

            Controls.Add(lbl1); Controls.Add(_url);
            Controls.Add(lbl2); Controls.Add(_secret); Controls.Add(gen); Controls.Add(show);
            Controls.Add(lbl3); Controls.Add(_device);
            Controls.Add(_autoSend); Controls.Add(_notify); Controls.Add(_autoStart);
            Controls.Add(tip);
            Controls.Add(ok); Controls.Add(cancel);
            // Enter triggers the save handler, including its validation.
            AcceptButton = ok;
            Icon = SystemIcons.Application;
        }
    }
}
