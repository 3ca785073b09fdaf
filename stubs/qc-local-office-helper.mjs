// Stand-in for the local conversion helper that the engine launches from scripts/. It converts
// nothing: it serves GET /health on 127.0.0.1 at QC_OFFICE_HELPER_PORT, answered from its own state,
// and writes each request it has no route for to stderr.
import http from "node:http";

const port = Number(process.env.QC_OFFICE_HELPER_PORT);
const startedAt = Date.now();

const server = http.createServer((request, response) => {
  if (request.method === "GET" && request.url === "/health") {
    response.writeHead(200, { "content-type": "application/json" });
    response.end(JSON.stringify({ ok: server.listening, pid: process.pid, uptimeMs: Date.now() - startedAt }));
    return;
  }

  console.error(`no route for ${request.method} ${request.url}`);
  response.writeHead(404);
  response.end();
});

server.listen(port, "127.0.0.1", () => console.log(`listening on 127.0.0.1:${port} (pid ${process.pid})`));
