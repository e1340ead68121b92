/*
 * Keeps one WebSocket link to the sync service alive on a background thread, reconnecting in a
 * loop until Stop cancels it, and passes each complete JSON object it receives to OnMessage. Start
 * gives every run its own token, and Stop also aborts the current socket so a blocked connect or
 * receive ends. Send uses whichever socket Run has published in _ws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace GarriRo
{
    /// <summary>
    /// The link to the sync service. OnState and OnMessage are called on the client's own thread;
    /// while started, a failed or dropped link reports "offline" and is retried after a few seconds.
    /// </summary>
    public class WsClient
    {
        public Action<string> OnState;
        public Action<Dictionary<string, object>> OnMessage;
        CancellationTokenSource _cts;
        ClientWebSocket _ws;

        public void Start()
        {
            // The thread captures this local token, so a later Start that replaces _cts does not
            // affect an earlier thread's loop.
            var cts = new CancellationTokenSource();
            _cts = cts;
            new Thread(() => Run(cts.Token)) { IsBackground = true, Name = "WsClient" }.Start();
        }

        public void Stop()
        {
            if (_cts != null) _cts.Cancel();
            // Clearing _ws before aborting makes Send drop messages at once instead of writing to
            // a closing socket.
            var ws = _ws; _ws = null;
            if (ws != null) try { ws.Abort(); } catch { }
        }

        /// <summary>Writes one text frame when the socket is open, otherwise drops the message.</summary>
        public void Send(Dictionary<string, object> m)
        {
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) return;
            byte[] b = Encoding.UTF8.GetBytes(Json.Write(m));
            try { ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
            catch (Exception e) { MainForm.Dbg("ws send: " + e.Message); }
        }

        void Run(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var ws = new ClientWebSocket();
                try
                {
                    Report(ct, "connecting");
                    // The room query value is derived from the secret, and the device name is
                    // escaped because it may contain URL characters.
                    string url = Program.Cfg.Url + "?room=" + Crypto.RoomId(Program.Cfg.Secret) + "&dev=" + Uri.EscapeDataString(Program.Cfg.Device);
                    ws.ConnectAsync(new Uri(url), ct).Wait();
                    _ws = ws;
                    Report(ct, "online");
                    Receive(ws, ct);
                }
                catch (Exception e) { MainForm.Dbg("ws: " + (e.InnerException ?? e).Message); }
                finally { if (_ws == ws) _ws = null; ws.Dispose(); }
                Report(ct, "offline");
                // Waiting on the token's handle means a Stop during the 3000 ms pause ends the
                // loop right away.
                ct.WaitHandle.WaitOne(3000);
            }
        }

        void Receive(ClientWebSocket ws, CancellationToken ct)
        {
            var buf = new byte[65536];
            var msg = new MemoryStream();
            while (!ct.IsCancellationRequested)
            {
                // A message larger than the 65536-byte buffer arrives in several reads, which msg
                // joins until EndOfMessage.
                var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).Result;
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] whole = msg.ToArray();
                // The stream is reset for every finished message, so a binary message is fully
                // read and then discarded without leaking into the next one.
                msg.SetLength(0);
                if (r.MessageType != WebSocketMessageType.Text) continue;
                Dictionary<string, object> m = null;
                // Invalid JSON and valid JSON that is not an object both leave m null.
                try { m = Json.Parse(Encoding.UTF8.GetString(whole)) as Dictionary<string, object>; } catch (Exception) { }
                if (m == null) MainForm.Dbg("ws: not a JSON object");
                else if (OnMessage != null && !ct.IsCancellationRequested) OnMessage(m);
            }
        }

        /// <summary>A stopped client reports nothing more, so it can't overwrite the state of the one started after it.</summary>
        void Report(CancellationToken ct, string state) { if (!ct.IsCancellationRequested && OnState != null) OnState(state); }
    }
}
