// Plain stand-in for the bundled engine (the local transcription server): serves the private
// health API and page that JellieNotes expects, on 127.0.0.1 with a new token at each start.
import http from 'node:http';
import crypto from 'node:crypto';
import readline from 'node:readline';

const token = crypto.randomBytes(24).toString('hex');
const server = http.createServer((req, res) => {
  if (req.url === '/api/health') {
    if (req.headers.authorization !== `Bearer ${token}`) { res.writeHead(401); res.end(); return; }
    res.writeHead(200, {'Content-Type': 'application/json'});
    res.end(JSON.stringify({status: 'ok', processingMode: 'local'}));
    return;
  }
  res.writeHead(200, {'Content-Type': 'text/html'});
  res.end('<!doctype html><title>JellieNotes</title><h1>JellieNotes</h1>');
});
server.on('error', error => { console.log(`ERROR|${error.message}`); process.exit(1); });
server.listen(0, '127.0.0.1', () => console.log(`READY|http://127.0.0.1:${server.address().port}/#desktop-token=${token}`));
readline.createInterface({input: process.stdin}).on('line', line => {
  if (line.trim() === 'shutdown') server.close(() => process.exit(0));
});
