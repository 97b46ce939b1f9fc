// Drives the built launcher (dotnet build first) under Mono against the stand-ins in stubs/ and
// reads the result from the wallet page, as its user would. The port is fixed: one test at a time.
const test = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const { once } = require('node:events');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');

const root = path.join(__dirname, '..');
const exeDir = path.join(root, 'bin', 'Debug', 'net48');
const wallet = 'http://127.0.0.1:35777/';
const sleep = ms => new Promise(r => setTimeout(r, ms));
const page = async () => (await fetch(wallet)).text();

function folder() {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'cysania-'));
  fs.writeFileSync(path.join(dir, 'a.txt'), 'a');
  fs.writeFileSync(path.join(dir, 'b.txt'), 'b');
  return dir;
}

function launch(cwd, ...args) {
  execFileSync('mono', [path.join(exeDir, 'CysaniaWalletLauncher.exe'), ...args],
    { cwd, stdio: 'ignore', env: { ...process.env, XDG_DATA_HOME: cwd } });
}

async function withServer(job) {
  const server = spawn('node', [path.join(root, 'stubs', 'wallet-server.js')], { stdio: 'inherit' });
  try {
    for (let i = 0; ; i++) {
      try { if ((await fetch(wallet + 'manifest.json')).ok) break; } catch (e) { if (i > 50) throw e; }
      await sleep(100);
    }
    await job();
  } finally {
    server.kill();
    await once(server, 'exit');
  }
}

test('selects the deployer keypair beside the exe on a server already up', async () => {
  const keypair = path.join(exeDir, 'gsm-deployer.json');
  fs.writeFileSync(keypair, '[]');
  try {
    await withServer(async () => {
      launch(folder());
      assert.match(await page(), new RegExp('Keypair: ' + keypair));
    });
  } finally { fs.rmSync(keypair); }
});

test('--mint queues the file by its full path for Mint', () => withServer(async () => {
  const dir = folder();
  launch(dir, '--mint', 'a.txt');
  assert.match(await page(), new RegExp('Queued file: ' + dir + '/a.txt for Mint \\(Meta Dome\\)'));
}));

test('--notarize sets LaVocat; a bare file keeps it, the last file wins, a flag with no file is a file name', () => withServer(async () => {
  const dir = folder();
  launch(dir, '--notarize', 'a.txt', 'b.txt', '--mint');
  assert.match(await page(), new RegExp('Queued file: ' + dir + '/b.txt for Notarize \\(LaVocat\\)'));
}));

test('a file that does not exist queues nothing', () => withServer(async () => {
  const dir = folder();
  launch(dir, '--mint', 'missing.txt');
  launch(dir, 'missing.txt');
  assert.match(await page(), /Queued file: none/);
}));

test('starts the wallet server through the Electron stand-in when nothing answers', async () => {
  const dir = folder();
  fs.rmSync(path.join(exeDir, 'wallet-server.js'), { force: true });
  fs.symlinkSync(path.join(root, 'stubs', 'wallet-server.js'), path.join(exeDir, 'wallet-server.js'));
  fs.mkdirSync(path.join(dir, 'C:', 'Cysania IDE'), { recursive: true });
  for (const name of ['C:\\Cysania IDE\\Cysania IDE.exe', 'C:/Cysania IDE/Cysania IDE.exe']) {
    fs.symlinkSync(path.join(root, 'stubs', 'electron'), path.join(dir, name));
  }
  launch(dir, '--mint', 'a.txt');
  const started = fs.readdirSync('/proc').filter(pid => /^\d+$/.test(pid)).find(pid => {
    try { return fs.readFileSync(`/proc/${pid}/cmdline`, 'utf8').includes(exeDir + '/wallet-server.js\0--server-only'); } catch { return false; }
  });
  try {
    assert.match(await page(), new RegExp('Queued file: ' + dir + '/a.txt for Mint'));
  } finally { if (started) process.kill(Number(started)); }
  assert.ok(started, 'no wallet server was started');
});

test('opens the wallet page in Edge, before Chrome, as an app window', async () => {
  const dir = folder();
  const edge = '/Program Files (x86)/Microsoft/Edge/Application/msedge.exe';
  const seen = path.join(dir, 'edge-args');
  fs.mkdirSync(path.dirname(edge), { recursive: true });
  fs.writeFileSync(edge, `#!/bin/sh\nprintf '%s\\n' "$@" > '${seen}'\n`, { mode: 0o755 });
  fs.symlinkSync(edge, path.join(dir, 'C:' + edge.replace(/\//g, '\\')));
  fs.writeFileSync(path.join(dir, 'C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe'), '');
  try {
    launch(dir);
    for (let i = 0; i < 50 && !fs.existsSync(seen); i++) await sleep(100);
    assert.deepStrictEqual(fs.readFileSync(seen, 'utf8').split('\n'), [
      '--user-data-dir=' + path.join(dir, 'CysaniaWalletGoldenLogo'), '--app=' + wallet,
      '--window-size=1180,820', '--new-window', '']);
  } finally {
    fs.rmSync(edge);
    try { for (let d = path.dirname(edge); d !== '/'; d = path.dirname(d)) fs.rmdirSync(d); } catch { }
  }
});
