// Stand-in for the Cysania wallet server, an outside Node program that is not in this repo: only
// what the launcher and the wallet page call, in plain Node. It listens on 127.0.0.1:35777 and
// accepts the launcher's --server-only argument (it never opens a window of its own).
const http = require('http');

const MODES = { metadome: 'Mint (Meta Dome)', lavocat: 'Notarize (LaVocat)' };
const wallet = { keypairPath: null, pending: null };
const html = s => String(s).replace(/[&<>"]/g, c => '&#' + c.charCodeAt(0) + ';');

function page() {
  const p = wallet.pending;
  return '<!doctype html><meta charset="utf-8"><title>Cysania Sovereign Wallet</title>' +
    '<h1>Cysania Sovereign Wallet</h1>' +
    '<p>Keypair: ' + html(wallet.keypairPath || 'none selected') + '</p>' +
    '<p>Queued file: ' + (p ? html(p.filePath) + ' for ' + html(MODES[p.mode] || p.mode) : 'none') + '</p>';
}

const posts = {
  '/api/select-keypair': b => { wallet.keypairPath = b.keypairPath; },
  '/api/set-pending-mint': b => { wallet.pending = { filePath: b.filePath, mode: b.mode }; },
};

http.createServer((req, res) => {
  const send = (status, type, body) => { res.writeHead(status, { 'Content-Type': type }); res.end(body); };
  if (req.method === 'GET' && req.url === '/manifest.json') {
    return send(200, 'application/json', JSON.stringify({ name: 'Cysania Sovereign Wallet', start_url: '/', display: 'standalone' }));
  }
  if (req.method === 'GET' && req.url === '/') return send(200, 'text/html', page());
  if (req.method === 'POST' && posts[req.url]) {
    let body = '';
    req.on('data', c => { body += c; });
    req.on('end', () => {
      try { posts[req.url](JSON.parse(body)); } catch (e) { return send(400, 'application/json', JSON.stringify({ error: e.message })); }
      send(200, 'application/json', '{"ok":true}');
    });
    return;
  }
  send(404, 'text/plain', 'not found');
}).listen(35777, '127.0.0.1');
