// Stand-in for the workbench server, laid out by stubs/layout: it listens on 127.0.0.1:$PORT,
// answers /api/health with $WORKBENCH_INSTANCE_ID, shuts down on a POST to /api/shutdown from its
// own origin, and serves a plain page at /wechat in place of the workbench's own UI.
import http from 'node:http';

const port = Number(process.env.PORT);
const origin = `http://127.0.0.1:${port}`;
const server = http.createServer((request, response) => {
  const send = (status, type, body) => { response.writeHead(status, { 'Content-Type': type }); response.end(body); };
  if (request.method === 'GET' && request.url === '/api/health') return send(200, 'application/json', JSON.stringify({ ok: true, instanceId: process.env.WORKBENCH_INSTANCE_ID }));
  if (request.method === 'POST' && request.url === '/api/shutdown') {
    if (request.headers.origin !== origin) return send(403, 'application/json', '{"ok":false}');
    response.on('finish', () => { server.close(() => process.exit(0)); server.closeAllConnections(); });
    return send(200, 'application/json', '{"ok":true}');
  }
  if (request.method === 'GET' && request.url === '/wechat') return send(200, 'text/html; charset=utf-8', '<!doctype html><meta charset="utf-8"><title>微信接手器</title><h1>微信接手器</h1>');
  send(404, 'application/json', '{"ok":false}');
});
server.listen(port, '127.0.0.1');
