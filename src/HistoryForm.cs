/*
 * Shows the locally stored clipboard history in a searchable three-column list and lets the user
 * copy, delete or clear entries. Every rebuild reads HistoryStore afresh and filters it by the
 * search box, so the store, not the list, holds the data. Clearing the cloud copy is not done
 * here: the owner assigns OnClearCloud and receives a callback that reports the outcome in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GarriRo
{
    public class HistoryForm : Form
    {
        ListView _lv;
        TextBox _search;
        Label _state;
        /// <summary>
        /// Set by the owner. It is called only after the user confirms, and is given a reporter
        /// that shows its message in a MessageBox.
        /// </summary>
        public Action<Action<string>> OnClearCloud;

        public HistoryForm()
        {
            Text = "G的剪贴板 · 剪贴板历史";
            Size = new Size(680, 480);
            MinimumSize = new Size(520, 320);
            StartPosition = FormStartPosition.CenterScreen;

            var top = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 8, 10, 4) };
            _search = new TextBox { Width = 220, Left = 10, Top = 34 };
            var btnCopy = new Button { Text = "复制选中", Left = 244, Top = 32, Width = 84 };
            var btnDel = new Button { Text = "删除选中", Left = 334, Top = 32, Width = 84 };
            var btnClear = new Button { Text = "清空本地", Left = 424, Top = 32, Width = 84 };
            var btnClearCloud = new Button { Text = "清空云端历史", Left = 514, Top = 32, Width = 110 };
            _state = new Label { Left = 12, Top = 10, Width = 620, ForeColor = Color.Gray };
            btnCopy.Click += (s, e) => CopySel(false);
            btnDel.Click += (s, e) => DelSel();
            btnClear.Click += (s, e) =>
            {
                if (MessageBox.Show("只删除本机的历史记录，云端保留。确定？", "清空本地", MessageBoxButtons.OKCancel) == DialogResult.OK)
                { HistoryStore.ClearLocal(); Reload(); }
            };
            btnClearCloud.Click += (s, e) =>
            {
                if (MessageBox.Show("将删除服务端保存的全部历史密文（所有设备的历史列表不再同步旧内容）。确定？", "清空云端历史", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                if (OnClearCloud != null) OnClearCloud(msg => MessageBox.Show(msg));
            };
            _search.TextChanged += (s, e) => Reload();
            top.Controls.Add(_state); top.Controls.Add(_search); top.Controls.Add(btnCopy); top.Controls.Add(btnDel); top.Controls.Add(btnClear); top.Controls.Add(btnClearCloud);

            // Each row's Tag carries its ClipItem, which is what CopySel and DelSel read back.
            _lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
            _lv.Columns.Add("时间", 130); _lv.Columns.Add("设备", 90); _lv.Columns.Add("内容", 420);
            _lv.DoubleClick += (s, e) => CopySel(true);

            // The list is added before the top panel so the panel docks first and the Fill list
            // takes only the space left below it.
            Controls.Add(_lv); Controls.Add(top);
            Icon = SystemIcons.Application;
        }

        /// <summary>
        /// Safe to call from any thread: once the handle exists the update is queued onto the UI
        /// thread with BeginInvoke; before that it runs directly. Exceptions, such as a race with
        /// disposal, are swallowed.
        /// </summary>
        public void SetState(string s)
        {
            if (IsDisposed) return;
            try
            {
                Action a = () => { _state.Text = s; };
                if (IsHandleCreated) BeginInvoke(a); else a();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the whole list on the UI thread, using the same marshalling rule as SetState.
        /// </summary>
        public void Reload()
        {
            if (IsDisposed) return;
            try
            {
                Action a = () =>
                {
                    string q = _search.Text.Trim();
                    var all = HistoryStore.Items();
                    _lv.BeginUpdate(); _lv.Items.Clear();
                    foreach (var it in all)
                    {
                        // An empty query shows everything. Otherwise a row is kept when its text
                        // contains the trimmed query, ignoring case.
                        if (q.Length > 0 && it.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var item = new ListViewItem(DateTimeFromMs(it.Ts).ToString("MM-dd HH:mm:ss"));
                        item.SubItems.Add(it.Dev);
                        // Line breaks are flattened so each entry fits on one row. For example,
                        // "a\r\nb" becomes "a  ⏎ b".
                        item.SubItems.Add(it.Text.Replace("\r", " ").Replace("\n", " ⏎ "));
                        item.Tag = it;
                        // At most 400 rows are shown. The loop still visits every stored item but
                        // adds no more rows after that.
                        if (_lv.Items.Count < 400) _lv.Items.Add(item);
                    }
                    _lv.EndUpdate();
                };
                if (IsHandleCreated) BeginInvoke(a); else a();
            }
            catch { }
        }
        /// <summary>
        /// The epoch DateTime has Unspecified kind, which ToLocalTime treats as UTC, so the Unix
        /// milliseconds are turned into local time.
        /// </summary>
        static DateTime DateTimeFromMs(long ms) { return new DateTime(1970, 1, 1).AddMilliseconds(ms).ToLocalTime(); }

        /// <summary>
        /// Only the first selected row is copied. A double-click passes true, so the window closes
        /// after copying.
        /// </summary>
        void CopySel(bool closeAfter)
        {
            if (_lv.SelectedItems.Count == 0) return;
            var it = _lv.SelectedItems[0].Tag as ClipItem;
            if (it == null) return;
            Program.SetClipboardFromOutside(it.Text);
            if (closeAfter) Close();
        }
        /// <summary>
        /// Deletes every selected row from the store, then rebuilds the list so it matches the
        /// store.
        /// </summary>
        void DelSel()
        {
            var list = new List<ClipItem>();
            foreach (ListViewItem it in _lv.SelectedItems) list.Add(it.Tag as ClipItem);
            if (list.Count == 0) return;
            HistoryStore.Remove(list);
            Reload();
        }
    }
}
