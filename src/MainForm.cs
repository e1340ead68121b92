/*
 * Runs as an invisible window that lives in the tray and keeps this machine's text clipboard in
 * step with other devices through a WebSocket room. Windows clipboard notifications lead to
 * PushClipboard, which encrypts the text, sends it, and queues it until the server's "ok" puts it
 * into HistoryStore. Incoming messages arrive through WsClient callbacks and are marshalled onto
 * the UI thread with BeginInvoke, so all fields are touched on that thread. Received clips are
 * decrypted, stored and written to the clipboard. The written text's hash and time are recorded so
 * the clipboard event that follows is not pushed back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarriRo
{
    public class MainForm : Form
    {
        const int WM_CLIPBOARDUPDATE = 0x031D;
        [DllImport("user32.dll")]
        static extern bool AddClipboardFormatListener(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool RemoveClipboardFormatListener(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        NotifyIcon _tray;
        WsClient _ws;
        string _state = "offline";
        string _onlineText = "";
        string _lastWrittenHash = "";
        /// <summary>
        /// Time, in Unix milliseconds, when _lastWrittenHash was recorded. Automatic pushes of the
        /// same text are skipped for 3000 ms after it.
        /// </summary>
        long _lastWrittenAt;
        /// <summary>
        /// Texts sent by this machine that still wait for the server's "ok". Each "ok" (or "err") dequeues
        /// the oldest one, so order only matches if the server acknowledges pushes in send order.
        /// </summary>
        readonly Queue<string> _pendingTexts = new Queue<string>(); // 本机发出的，等服务器 ok
        System.Windows.Forms.Timer _pingTimer;
        HistoryForm _histForm;
        SettingsForm _setForm;
        /// <summary>
        /// Hash and time of the last push. They stop the same text from being sent twice within
        /// 1500 ms.
        /// </summary>
        string _lastPushedHash = "";
        long _lastPushedAt;

        public MainForm()
        {
            Text = "GarriRo";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            // Zero opacity, a minimized state and no taskbar entry keep the window unseen, but it
            // still gets a handle for the clipboard listener and for BeginInvoke.
            Opacity = 0; WindowState = FormWindowState.Minimized;
            _tray = new NotifyIcon();
            _tray.Icon = MakeIcon(Color.DimGray);
            _tray.Text = "G的剪贴板 · 连接中…";
            _tray.Visible = true;
            _tray.MouseClick += TrayClick;
            BuildMenu();
            _ws = new WsClient();
            _ws.OnState = WsState;
            _ws.OnMessage = WsMessage;
            _pingTimer = new System.Windows.Forms.Timer(); _pingTimer.Interval = 30000;
            // The keep-alive is sent only while online. The timer ticks every 30 s regardless.
            _pingTimer.Tick += (s, e) => { if (_state == "online") _ws.Send(new Dictionary<string, object> { { "type", "ping" }, { "t", Now() } }); };
            _pingTimer.Start();
            // The Handle is available here. The history store is loaded for the room derived from
            // the secret before the socket starts, so arriving messages land in the right store. A
            // secret shorter than 6 characters opens the settings window instead of the normal
            // greeting.
            Load += (s, e) =>
            {
                AddClipboardFormatListener(Handle);
                HistoryStore.Load(Crypto.RoomId(Program.Cfg.Secret));
                _ws.Start();
                if (Program.Cfg.Secret.Length < 6)
                {
                    ShowSettings();
                    _tray.ShowBalloonTip(4000, "G的剪贴板", "请先设置配对口令（多台设备用同一个口令才能互通）", ToolTipIcon.Warning);
                }
                else _tray.ShowBalloonTip(3000, "G的剪贴板", "已在后台运行，复制的内容将自动同步", ToolTipIcon.Info);
            };
            FormClosing += (s, e) =>
            {
                // Closing by the user only hides the window. Other close reasons, such as
                // Application.Exit, unregister the clipboard listener, stop the socket and remove
                // the tray icon.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
                RemoveClipboardFormatListener(Handle);
                _ws.Stop();
                _tray.Visible = false;
            };
        }

        void BuildMenu()
        {
            var m = new ContextMenuStrip();
            m.Items.Add("📋 剪贴板历史", null, (s, e) => ShowHistory());
            m.Items.Add(new ToolStripSeparator());
            var push = new ToolStripMenuItem("推送本机剪贴板"); push.Click += (s, e) => PushClipboard(true); m.Items.Add(push);
            m.Items.Add(new ToolStripSeparator());
            var miAutoSend = new ToolStripMenuItem("自动推送本机复制"); miAutoSend.Checked = Program.Cfg.AutoSend;
            // Each toggle flips the config flag, mirrors it in the check mark and saves the config
            // at once.
            miAutoSend.Click += (s, e) => { Program.Cfg.AutoSend = !Program.Cfg.AutoSend; miAutoSend.Checked = Program.Cfg.AutoSend; Program.Cfg.Save(); };
            m.Items.Add(miAutoSend);
            var miNotify = new ToolStripMenuItem("收到时气泡提醒"); miNotify.Checked = Program.Cfg.Notify;
            miNotify.Click += (s, e) => { Program.Cfg.Notify = !Program.Cfg.Notify; miNotify.Checked = Program.Cfg.Notify; Program.Cfg.Save(); };
            m.Items.Add(miNotify);
            var miStart = new ToolStripMenuItem("开机自启"); miStart.Checked = Program.Cfg.AutoStart;
            miStart.Click += (s, e) =>
            {
                Program.Cfg.AutoStart = !Program.Cfg.AutoStart; miStart.Checked = Program.Cfg.AutoStart;
                SetAutoStart(Program.Cfg.AutoStart); Program.Cfg.Save();
            };
            m.Items.Add(miStart);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("⚙ 设置…", null, (s, e) => ShowSettings());
            // Reconnects by stopping and starting the same client. History is not reloaded, unlike
            // RestartWs.
            m.Items.Add("🔁 立即重连", null, (s, e) => { _ws.Stop(); _ws.Start(); });
            m.Items.Add("ℹ 关于", null, (s, e) => MessageBox.Show("G的剪贴板 v1.0（2026-10-21）\n\n手机 · 电脑，多台设备共享一个剪贴板。\n内容端到端加密，服务器只存密文。\n\n服务：clip.sync-service.example", "关于 G的剪贴板", MessageBoxButtons.OK, MessageBoxIcon.Information));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("❌ 退出", null, (s, e) => Application.Exit());
            _tray.ContextMenuStrip = m;
        }

        void TrayClick(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) ShowHistory();
        }

        /// <summary>
        /// Adds or removes a quoted executable path under the per-user Run registry key. Removal
        /// happens only when the value exists, and any registry error is ignored.
        /// </summary>
        public static void SetAutoStart(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (on) k.SetValue("GarriRo", "\"" + Application.ExecutablePath + "\"");
                    else if (k.GetValue("GarriRo") != null) k.DeleteValue("GarriRo");
                }
            }
            catch { }
        }
        /// <summary>
        /// Current UTC time as Unix milliseconds. For example, one second after the epoch gives
        /// 1000.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        /// <summary>
        /// Appends a timestamped line to debug.log in the config directory. Write failures are
        /// ignored.
        /// </summary>
        public static void Dbg(string s) { try { File.AppendAllText(Path.Combine(Config.Dir(), "debug.log"), DateTime.Now.ToString("HH:mm:ss.fff ") + s + "\r\n", Encoding.UTF8); } catch { } }

        /// <summary>
        /// Called from the socket side and marshalled to the UI thread.
        /// </summary>
        void WsState(string s)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    _state = s;
                    // Any drop from online discards unacknowledged pushes, because their "ok"
                    // replies will never come and would otherwise be paired with later texts.
                    if (s != "online") _pendingTexts.Clear();
                    Color c = s == "online" ? Color.Green : s == "connecting" ? Color.DarkOrange : Color.DimGray;
                    var old = _tray.Icon;
                    _tray.Icon = MakeIcon(c);
                    // The replaced icon is disposed so each state change does not leak a GDI icon.
                    old.Dispose();
                    UpdateTrayText();
                    if (s == "online") _tray.ShowBalloonTip(2000, "G的剪贴板", "已连接同步服务", ToolTipIcon.Info);
                    if (_histForm != null && !_histForm.IsDisposed) _histForm.SetState(StateText());
                }));
            }
            catch { }
        }
        void UpdateTrayText()
        {
            string st = _state == "online" ? "已连接" : _state == "connecting" ? "连接中…" : "未连接";
            string ext = _state == "online" && _onlineText.Length > 0 ? " · " + _onlineText : "";
            _tray.Text = "G的剪贴板 · " + st + ext;
            // Truncated so the tray tooltip stays within the NotifyIcon text length limit.
            if (_tray.Text.Length > 62) _tray.Text = _tray.Text.Substring(0, 62);
        }
        string StateText()
        {
            string st = _state == "online" ? "● 已连接" : _state == "connecting" ? "● 连接中…" : "● 未连接（自动重试）";
            if (_state == "online" && _onlineText.Length > 0) st += " · " + _onlineText;
            return st;
        }

        void WsMessage(Dictionary<string, object> m)
        {
            try { BeginInvoke(new Action(() => HandleMessage(m))); } catch { }
        }
        /// <summary>
        /// Dispatches on the message's "type".
        /// </summary>
        void HandleMessage(Dictionary<string, object> m)
        {
            string type = Json.Str(m["type"]) ?? "";
            Dbg("msg type=" + type);
            if (type == "clip")
            {
                Dbg("clip: id=" + Json.Num(m["id"]) + " from=" + (Json.Str(m["from"]) ?? "?"));
                // The id and ts go into Decrypt along with the blob. A blob that fails to decrypt
                // is logged and dropped without touching the store.
                long id = Json.Num(m["id"]), ts = Json.Num(m["ts"]);
                string blob = Json.Str(m["blob"]) ?? "", from = Json.Str(m["from"]) ?? "";
                var item = Crypto.Decrypt(Program.Cfg.Secret, blob, id, ts);
                if (item == null)
                {
                    Dbg("clip: DECRYPT_FAIL len=" + blob.Length);
                    return;
                }
                // Add returning true means the item is new. Only then is it written to the
                // clipboard and announced, so repeats are not applied twice.
                if (HistoryStore.Add(item))
                {
                    // Recording the hash first means the clipboard update this write triggers is
                    // treated as this app's own write for 3 s and is not pushed back.
                    MarkWritten(item.Text);
                    SetClipboardText(item.Text);
                    if (_histForm != null && !_histForm.IsDisposed) _histForm.Reload();
                    if (Program.Cfg.Notify)
                        _tray.ShowBalloonTip(2500, "收到剪贴板" + (item.Dev.Length > 0 ? " · 来自 " + item.Dev : ""),
                            Preview(item.Text), ToolTipIcon.Info);
                }
                else if (item.Id > HistoryStore.LastId())
                {
                    HistoryStore.Add(item);
                }
            }
            else if (type == "ok")
            {
                if (_pendingTexts.Count > 0)
                {
                    string text = _pendingTexts.Dequeue();
                    // The server's id is joined with the oldest queued text. The timestamp is
                    // taken locally when the "ok" arrives, not when the push was sent.
                    var item = new ClipItem { Id = Json.Num(m["id"]), Ts = Now(), Dev = Program.Cfg.Device, Text = text, Hash = Crypto.Sha1Hex(text) };
                    if (HistoryStore.Add(item))
                        if (_histForm != null && !_histForm.IsDisposed) _histForm.Reload();
                }
            }
            else if (type == "welcome")
            {
                // The greeting carries an encrypted backlog. Each entry is decrypted and added,
                // and only a count of new items decides whether the history window reloads.
                var hist = m["hist"] as List<object>;
                int added = 0; long maxId = 0;
                if (hist != null)
                    foreach (var h in hist)
                    {
                        var hm = h as Dictionary<string, object>;
                        if (hm == null) continue;
                        long id = Json.Num(hm["id"]);
                        if (id > maxId) maxId = id;
                        var item = Crypto.Decrypt(Program.Cfg.Secret, Json.Str(hm["blob"]) ?? "", id, Json.Num(hm["ts"]));
                        if (item != null && HistoryStore.Add(item)) added++;
                    }
                if (maxId > 0) HistoryStore.LastId();
                var names = m["online"] as List<object>;
                var ls = new List<string>();
                if (names != null) foreach (var n in names) ls.Add(Json.Str(n) ?? "");
                ls.Remove(Program.Cfg.Device);
                // The count includes this device. For example, names [A, B, this device] leave 2
                // after removal, shown as "在线 3 台". Remove drops only the first match of this
                // device's name.
                _onlineText = ls.Count > 0 ? "在线 " + (ls.Count + 1) + " 台" : "暂无其它设备在线";
                UpdateTrayText();
                if (_histForm != null && !_histForm.IsDisposed)
                {
                    _histForm.SetState(StateText());
                    if (added > 0) _histForm.Reload();
                }
            }
            else if (type == "online")
            {
                var names = m["names"] as List<object>;
                var ls = new List<string>();
                if (names != null) foreach (var n in names) ls.Add(Json.Str(n) ?? "");
                ls.Remove(Program.Cfg.Device);
                _onlineText = ls.Count > 0 ? "在线 " + (ls.Count + 1) + " 台" : "暂无其它设备在线";
                UpdateTrayText();
                if (_histForm != null && !_histForm.IsDisposed) _histForm.SetState(StateText());
            }
            else if (type == "err")
            {
                // "msg" is optional and falls back to an empty string.
                string msg = m.ContainsKey("msg") ? (Json.Str(m["msg"]) ?? "") : "";
                // A refused push gets this instead of its "ok"; dropping its text keeps the next "ok" paired.
                if (_pendingTexts.Count > 0) _pendingTexts.Dequeue();
                _tray.ShowBalloonTip(4000, "G的剪贴板", "服务返回：" + msg, ToolTipIcon.Warning);
            }
        }
        static string Preview(string t)
        {
            t = t.Replace("\r", " ").Replace("\n", " ");
            // Line breaks become spaces, and text over 80 characters is cut to 80 plus an ellipsis
            // for the balloon.
            return t.Length > 80 ? t.Substring(0, 80) + "…" : t;
        }

        protected override void WndProc(ref Message m)
        {
            // Clipboard notifications are consumed here and never reach base.WndProc. With
            // AutoSend off they are ignored.
            if (m.Msg == WM_CLIPBOARDUPDATE)
            {
                if (Program.Cfg.AutoSend) PushClipboard(false);
                return;
            }
            base.WndProc(ref m);
        }

        void PushClipboard(bool manual)
        {
            string text = null;
            // Reading can throw while another process holds the clipboard. That case and non-text
            // content both leave text empty, so nothing is sent.
            try { text = Clipboard.GetText(); } catch { }
            if (string.IsNullOrEmpty(text)) return;
            string h = Crypto.Sha1Hex(text);
            long now = Now();
            // Only automatic pushes honour the echo guard. A manual push of text just received
            // from the server still goes out.
            if (!manual && h == _lastWrittenHash && now - _lastWrittenAt < 3000) return;
            if (h == _lastPushedHash && now - _lastPushedAt < 1500) return;
            string blob = Crypto.Encrypt(Program.Cfg.Secret, Program.Cfg.Device, now, text);
            _ws.Send(new Dictionary<string, object> { { "type", "push" }, { "blob", blob } });
            // Queued so the matching "ok" can store the plain text, since the server returns only
            // an id.
            _pendingTexts.Enqueue(text);
            _lastPushedHash = h; _lastPushedAt = now;
        }
        void MarkWritten(string text) { _lastWrittenHash = Crypto.Sha1Hex(text); _lastWrittenAt = Now(); }
        void SetClipboardText(string text)
        {
            // Two attempts are made, with a 120 ms pause after each failure. If both fail, the
            // clipboard is left unchanged without an error.
            for (int i = 0; i < 2; i++)
            {
                try { Clipboard.SetText(text); MarkWritten(text); break; }
                catch { Thread.Sleep(120); }
            }
        }

        /// <summary>
        /// Keeps a single history window. A new one is created only after the old one is disposed,
        /// and it is then given the current state, the cloud-clear handler and an initial load.
        /// </summary>
        void ShowHistory()
        {
            if (_histForm == null || _histForm.IsDisposed)
            {
                _histForm = new HistoryForm();
                _histForm.SetState(StateText());
                _histForm.OnClearCloud = ClearCloudHistory;
                _histForm.Reload();
            }
            _histForm.Show();
            _histForm.Activate();
        }
        void ClearCloudHistory(Action<string> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(Program.Cfg.Url.Replace("/ws", "").Replace("wss://", "https://").Replace("ws://", "http://") + "/clear");
                    req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 10000;
                    byte[] b = Encoding.UTF8.GetBytes("{\"room\":\"" + Crypto.RoomId(Program.Cfg.Secret) + "\"}");
                    req.ContentLength = b.Length;
                    using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                    using (var resp = req.GetResponse()) { }
                    done("云端历史已清空");
                }
                catch (Exception e) { done("清空失败：" + e.Message); }
            });
        }
        void ShowSettings()
        {
            if (_setForm == null || _setForm.IsDisposed) _setForm = new SettingsForm();
            _setForm.Show(); _setForm.Activate();
        }

        /// <summary>
        /// Draws a 16×16 clipboard-like glyph in the given colour. The colour signals connection
        /// state.
        /// </summary>
        Icon MakeIcon(Color c)
        {
            using (var bmp = new Bitmap(16, 16))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(c)) g.FillRectangle(b, 2, 1, 10, 13);
                using (var p = new Pen(Color.White, 1.4f)) { g.DrawLine(p, 4, 4, 10, 4); g.DrawLine(p, 4, 7, 10, 7); g.DrawLine(p, 4, 10, 8, 10); }
                // Icon.FromHandle does not take ownership of the GetHicon handle, so the icon is
                // cloned into one that owns its own and the original handle is destroyed.
                IntPtr h = bmp.GetHicon();
                using (var tmp = Icon.FromHandle(h)) { var ic = (Icon)tmp.Clone(); DestroyIcon(h); return ic; }
            }
        }

        /// <summary>
        /// Stops the socket, reloads the store for the room of the current secret, then starts
        /// again, so history matches the new room before the new connection starts.
        /// </summary>
        public void RestartWs()
        {
            _ws.Stop();
            HistoryStore.Load(Crypto.RoomId(Program.Cfg.Secret));
            _ws.Start();
        }

        /// <summary>
        /// Entry point for callers outside this form. It uses the same retries and echo marking as
        /// received clips.
        /// </summary>
        public void ApplyClipboard(string text) { SetClipboardText(text); }
    }
}
