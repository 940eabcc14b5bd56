#!/usr/bin/env python3
"""The self-test's local HTTP server (src/SelfTest.cs, HTTP mode). Serves the zips of FOLDER on
127.0.0.1 at a free port, which it writes to PORTFILE, and stops by itself after IDLE seconds
without a request.
  /files/NAME    the zip; 'Range: bytes=N-' gets 206 with Content-Range
  /norange/NAME  the whole zip with 200, whatever was asked
  /drop/NAME     cuts the connection part-way twice, then lets a resumed request finish
  /news/ok.txt, /news/html.txt, /news/missing.txt (404), /news/huge.txt
Usage: server.py FOLDER PORTFILE [IDLE]"""
import http.server, os, sys, threading, time

folder, portfile = sys.argv[1], sys.argv[2]
idle = float(sys.argv[3]) if len(sys.argv) > 3 else 120
last = [time.time()]
drops = {}
NEWS = {
    "ok.txt": ("text/plain", "Test news title\r\nFirst line of the test news.\r\nSecond line.\r\nThird line.\r\n"),
    "html.txt": ("text/html", "<!doctype html><html><body><h1>Not news</h1></body></html>"),
    "huge.txt": ("text/plain", "Huge news\n" + "".join("line %d %s\n" % (i, "h" * 100) for i in range(2000))),
}

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_HEAD(self): self.answer(False)
    def do_GET(self): self.answer(True)

    def send(self, status, ctype, body, send_body, extra=(), cut=None):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in extra: self.send_header(k, v)
        self.end_headers()
        if send_body:
            self.wfile.write(body if cut is None else body[:cut])
        if cut is not None:
            self.wfile.flush()
            self.close_connection = True
            self.connection.shutdown(2)

    def answer(self, send_body):
        last[0] = time.time()
        parts = self.path.split("?")[0].strip("/").split("/")
        if len(parts) != 2: return self.send(404, "text/plain", b"not found", send_body)
        route, name = parts
        if route == "news":
            if name not in NEWS: return self.send(404, "text/plain", b"not found", send_body)
            ctype, text = NEWS[name]
            return self.send(200, ctype, text.encode(), send_body)
        path = os.path.join(folder, name)
        if route not in ("files", "norange", "drop") or "/" in name or not os.path.isfile(path):
            return self.send(404, "text/plain", b"not found", send_body)
        data = open(path, "rb").read()
        start = 0
        rng = self.headers.get("Range", "")
        if route != "norange" and rng.startswith("bytes=") and rng.endswith("-"):
            start = int(rng[6:-1])
        if start >= len(data) and start > 0:
            return self.send(416, "text/plain", b"", send_body, [("Content-Range", "bytes */%d" % len(data))])
        cut = None
        if route == "drop" and send_body and drops.get(name, 0) < 2:
            drops[name] = drops.get(name, 0) + 1
            cut = (len(data) - start) // 3
        if start > 0:
            return self.send(206, "application/octet-stream", data[start:], send_body,
                             [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))], cut)
        self.send(200, "application/octet-stream", data, send_body, cut=cut)

    def log_message(self, *args): pass

class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True
    def handle_error(self, request, address): pass   # a client that cancels or drops is normal here

server = Server(("127.0.0.1", 0), Handler)
with open(portfile + ".tmp", "w") as f: f.write(str(server.server_address[1]))
os.replace(portfile + ".tmp", portfile)
threading.Thread(target=server.serve_forever, daemon=True).start()
while time.time() - last[0] < idle: time.sleep(1)
server.shutdown()
