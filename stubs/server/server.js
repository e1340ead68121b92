// Stand-in for the clipboard sync service, which can't be had here. It relays encrypted clips
// between the links of one room (the room id is a hash of the passphrase) and keeps each room's
// history of ciphertext in memory. Binds 127.0.0.1; port from PORT (default 8787).
const http = require('http');
const { WebSocketServer } = require('ws');

const MAX_BLOB = 1000000;
const rooms = new Map(); // room id -> { hist: [{id, ts, blob, from}], links: Set<ws> }
let lastId = 0; // ids never repeat, even after a clear, as clients keep the ids they hold

function room(id) {
  if (!rooms.has(id)) rooms.set(id, { hist: [], links: new Set() });
  return rooms.get(id);
}
function send(ws, msg) { if (ws.readyState === ws.OPEN) ws.send(JSON.stringify(msg)); }
function names(r) { return [...r.links].map(l => l.dev); }
function others(r, self, msg) { for (const l of r.links) if (l !== self) send(l, msg); }

const server = http.createServer((req, res) => {
  if (req.method !== 'POST' || req.url !== '/clear') { res.writeHead(404); return res.end(); }
  let body = '';
  req.on('data', c => { body += c; });
  req.on('end', () => {
    let id;
    try { id = JSON.parse(body).room; } catch { id = null; }
    if (typeof id !== 'string') { res.writeHead(400); return res.end(); }
    room(id).hist = [];
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end('{"ok":true}');
  });
});

const wss = new WebSocketServer({ server, path: '/ws' });
wss.on('connection', (ws, req) => {
  const q = new URL(req.url, 'http://localhost').searchParams;
  const r = room(q.get('room') || '');
  ws.dev = q.get('dev') || '';
  r.links.add(ws);
  send(ws, { type: 'welcome', hist: r.hist, online: names(r) });
  others(r, ws, { type: 'online', names: names(r) });

  ws.on('message', (data, isBinary) => {
    let m;
    try { m = JSON.parse(isBinary ? '' : data.toString()); } catch { return send(ws, { type: 'err', msg: 'bad json' }); }
    if (m && m.type === 'ping') return;
    if (!m || m.type !== 'push') return send(ws, { type: 'err', msg: 'unknown type' });
    if (typeof m.blob !== 'string' || !m.blob) return send(ws, { type: 'err', msg: 'no blob' });
    if (m.blob.length > MAX_BLOB) return send(ws, { type: 'err', msg: 'blob too large' });
    const item = { id: ++lastId, ts: Date.now(), blob: m.blob, from: ws.dev };
    r.hist.push(item);
    send(ws, { type: 'ok', id: item.id });
    others(r, ws, { type: 'clip', ...item });
  });
  ws.on('close', () => {
    r.links.delete(ws);
    others(r, ws, { type: 'online', names: names(r) });
  });
});

const port = Number(process.env.PORT || 8787);
server.listen(port, '127.0.0.1', () => console.log(`sync stand-in on ws://127.0.0.1:${port}/ws`));
