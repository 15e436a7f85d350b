// Each job run through the whole program on an X display (xvfb-run); needs `dotnet build -o build` first.
const { test } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('child_process');
const fs = require('fs');
const net = require('net');
const os = require('os');
const path = require('path');

const root = path.join(__dirname, '..');
const build = path.join(root, 'build');
const sleep = (ms) => new Promise((r) => setTimeout(r, ms));
const xdotool = (...args) => { try { return execFileSync('xdotool', args, { encoding: 'utf8' }).trim(); } catch { return ''; } };
async function windowNamed(name) {
  for (let i = 0; i < 120; i++, await sleep(250)) {
    const id = xdotool('search', '--onlyvisible', '--name', name).split('\n')[0];
    if (id) return sleep(1000).then(() => id); // let it take keys
  }
  assert.fail('no window named ' + name);
}
const start = (cmd, args, options) => {
  const p = spawn(cmd, args, { detached: true, stdio: 'ignore', ...options });
  p.exited = new Promise((r) => p.on('exit', r));
  return p;
};

test('TonenSkin.exe serves the page and locks its window at 1280x720', { timeout: 60000 }, async (t) => {
  const launcher = start(path.join(root, 'stubs', 'start'), []);
  t.after(() => process.kill(-launcher.pid));
  await launcher.exited;
  const win = await windowNamed('^TonenSkin$');
  assert.match(xdotool('getwindowgeometry', win), /Geometry: 1280x720/);
});

test('a package without TonenSkin.html shows the error box and starts no server', { timeout: 60000 }, async () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'TonenSkin-'));
  fs.cpSync(build, dir, { recursive: true, verbatimSymlinks: true });
  fs.rmSync(path.join(dir, 'TonenSkin.html'));
  const launcher = start('mono', ['TonenSkin.exe'], { cwd: dir });
  xdotool('windowfocus', '--sync', await windowNamed('^TonenSkin$'));
  xdotool('key', 'Return');
  await launcher.exited;
  assert.throws(() => process.kill(-launcher.pid, 0), { code: 'ESRCH' });
});

test('POST /pick answers the kit folder chosen in the dialog, or nothing', { timeout: 60000 }, async (t) => {
  const port = await new Promise((r) => { const s = net.createServer().listen(0, () => { const p = s.address().port; s.close(() => r(p)); }); });
  const server = start('node', [path.join(build, 'TonenSkin-server.js')], { env: { ...process.env, TONENSKIN_PORT: port } });
  t.after(() => process.kill(-server.pid));
  const url = `http://127.0.0.1:${port}/`;
  while (!(await fetch(url + 'TonenSkin.html').then((r) => r.ok, () => false))) await sleep(100);
  assert.strictEqual((await fetch(url + 'other')).status, 404);
  const pick = async (...commands) => {
    const answer = fetch(url + 'pick', { method: 'POST' }).then((r) => r.text());
    xdotool('windowfocus', '--sync', await windowNamed('Choose a kit folder'));
    for (const command of commands) xdotool(...command);
    return answer;
  };
  const kit = fs.mkdtempSync(path.join(os.tmpdir(), 'kit-'));
  fs.writeFileSync(path.join(kit, 'skin.ini'), '');
  assert.strictEqual(await pick(['type', path.join(kit, 'skin.ini')], ['key', 'Return']), kit);
  assert.strictEqual(await pick(['key', 'Escape']), '');
});
