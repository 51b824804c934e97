#!/usr/bin/env python3
"""Stand-in for the gateway host the launcher talks to; not the real servers.

Portal web on 8888: /launcher/news.json, /launcher/servers.json and /client/launcher.json
are read from stubs/data/ (or the folder given with --data); /client/manifest.json is
computed from the client folder given with --client, whose files are served under
/client/files/ (HEAD and Range answered, 404 for what is absent). Plain TCP listeners stand
in for the front end (9322) and the account server (9340); --down PORT leaves one of them
closed.
"""
import argparse, hashlib, json, os, socket, threading
from datetime import datetime, timezone
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
BLOCKS_MIN = 32 * 1024 * 1024
BLOCK_SIZE = 4 * 1024 * 1024


def chunks(path, start, length, size=1 << 20):
    with open(path, "rb") as f:
        f.seek(start)
        while length > 0:
            chunk = f.read(min(length, size))
            if not chunk:
                break
            yield chunk
            length -= len(chunk)


def manifest(root, version):
    files = []
    for d, _, names in os.walk(root):
        for n in sorted(names):
            p = os.path.join(d, n)
            st = os.stat(p)
            whole, blocks = hashlib.sha256(), []
            for block in chunks(p, 0, st.st_size, BLOCK_SIZE):
                whole.update(block)
                blocks.append(hashlib.sha256(block).hexdigest())
            e = {"path": os.path.relpath(p, root).replace(os.sep, "/"), "size": st.st_size,
                 "sha256": whole.hexdigest(),
                 "mtimeUtc": datetime.fromtimestamp(int(st.st_mtime), timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")}
            if st.st_size >= BLOCKS_MIN:
                e["blockSize"], e["blocks"] = BLOCK_SIZE, blocks
            files.append(e)
    return {"version": version, "baseUrl": "/client/files", "files": files}


class Portal(BaseHTTPRequestHandler):
    def do_HEAD(self):
        self.do_GET(body=False)

    def do_GET(self, body=True):
        path = self.path.split("?")[0]
        if path in ("/launcher/news.json", "/launcher/servers.json", "/client/launcher.json"):
            return self.send(open(os.path.join(self.server.data, os.path.basename(path)), "rb").read(), body)
        if path == "/client/manifest.json":
            return self.send(json.dumps(manifest(self.server.client, self.server.version)).encode(), body)
        if path.startswith("/client/files/"):
            local = os.path.realpath(os.path.join(self.server.client, path[len("/client/files/"):]))
            if local.startswith(os.path.realpath(self.server.client) + os.sep) and os.path.isfile(local):
                return self.send_file(local, body)
        if path == "/" or path.startswith("/#"):
            return self.send(b"<html><body>portal stand-in</body></html>", body, "text/html")
        self.send_error(404)

    def send(self, data, body, ctype="application/json"):
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if body:
            self.wfile.write(data)

    def send_file(self, local, body):
        size = os.path.getsize(local)
        start, end = 0, size - 1
        rng = self.headers.get("Range", "")
        if rng.startswith("bytes="):
            a, _, b = rng[6:].partition("-")
            start = int(a) if a else max(0, size - int(b))
            end = min(int(b), size - 1) if a and b else end
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        else:
            self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        self.end_headers()
        if body:
            for chunk in chunks(local, start, end - start + 1):
                self.wfile.write(chunk)


def listen(port):
    s = socket.socket()
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind(("0.0.0.0", port))
    s.listen(16)
    while True:
        c, _ = s.accept()
        c.close()


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--client", required=True, help="client folder served as the update files")
    ap.add_argument("--version", default="1.0.0")
    ap.add_argument("--data", default=DATA, help="folder of the news, servers and launcher feeds")
    ap.add_argument("--down", type=int, action="append", default=[], help="port to leave closed")
    a = ap.parse_args()
    for port in (9322, 9340):
        if port not in a.down:
            threading.Thread(target=listen, args=(port,), daemon=True).start()
    srv = ThreadingHTTPServer(("0.0.0.0", 8888), Portal)
    srv.client, srv.version, srv.data = a.client, a.version, a.data
    srv.serve_forever()
