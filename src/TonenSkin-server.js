// TonenSkin's local server: TonenSkin.exe starts it beside itself with TONENSKIN_PORT set.
const http = require('http');
const fs = require('fs');
const path = require('path');
const os = require('os');
const { execFile } = require('child_process');

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/TonenSkin.html') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    fs.createReadStream(path.join(__dirname, 'TonenSkin.html')).pipe(res);
  } else if (req.method === 'POST' && req.url === '/pick') {
    const file = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'TonenSkin-')), 'pick.txt');
    const exe = path.join(__dirname, 'TonenSkin.exe');
    const [cmd, args] = process.platform === 'win32' ? [exe, []] : ['mono', [exe]];
    execFile(cmd, args.concat('--pick', file), () => {
      const text = fs.existsSync(file) ? fs.readFileSync(file, 'utf8') : '';
      fs.rmSync(path.dirname(file), { recursive: true, force: true });
      res.writeHead(200, { 'Content-Type': 'text/plain; charset=utf-8' });
      res.end(text);
    });
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(Number(process.env.TONENSKIN_PORT), '127.0.0.1');
