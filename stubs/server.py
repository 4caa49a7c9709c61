#!/usr/bin/env python3
"""Stand-in for the launcher's API and download server (a game's server), for runs and tests here.

Usage: server.py PORT GAME_FOLDER [--rate KB_PER_S] [--pad MB]   (PORT 0 picks a free one)
Prints "listening on http://127.0.0.1:PORT" first. It serves GAME_FOLDER zipped (exec bits kept;
--pad adds a data.bin of that many MB, so a download lasts long enough to pause it)
with Content-Length, an ETag and Range requests; GET /v1.0/install/game describes that package;
GET .../gclid answers a long gvalue for the short one; any POST is printed with its fields and
answered 200. It answers for any host, as the launcher reaches it as its HTTP proxy.
"""
import hashlib, io, json, os, random, sys, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

port, folder = int(sys.argv[1]), os.path.abspath(sys.argv[2])
rate = int(sys.argv[sys.argv.index("--rate") + 1]) * 1024 if "--rate" in sys.argv else 0
pad = int(sys.argv[sys.argv.index("--pad") + 1]) if "--pad" in sys.argv else 0
name = os.path.basename(folder)
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_STORED) as z:
    for root, _, files in os.walk(folder):
        for f in sorted(files):
            path = os.path.join(root, f)
            info = zipfile.ZipInfo.from_file(path, os.path.join(name, os.path.relpath(path, folder)))
            with open(path, "rb") as src:
                z.writestr(info, src.read())
    if pad:
        z.writestr(os.path.join(name, "data.bin"), random.Random(1).randbytes(pad << 20))
package = buf.getvalue()
etag = hashlib.sha1(package).hexdigest()[:16]
boot = next(f for f in sorted(os.listdir(folder)) if f.endswith(".exe"))
file_path = "/download/" + name + ".zip"


def log(*args):
    print(*args, flush=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, code, body, ctype="application/json", headers=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command == "HEAD":
            return
        step = 65536
        try:
            for i in range(0, len(body), step):
                self.wfile.write(body[i:i + step])
                if rate:
                    time.sleep(step / rate)
        except (BrokenPipeError, ConnectionResetError):
            pass

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        log("GET", self.path)
        base = "http://%s:%d" % self.server.server_address[:2]
        if url.path == "/v1.0/install/game":
            data = {"download_url": [base], "file_path": file_path, "boot_name": boot, "unzip_path": name,
                    "game_company_name": "DemoStudio", "game_product": name}
            self.answer(200, json.dumps({"error": 0, "message": "", "data": data}).encode())
        elif url.path.endswith("/gclid"):
            data = {"gvalue": "long-" + query.get("gvalue", "")}
            self.answer(200, json.dumps({"error": 0, "data": data}).encode())
        elif url.path == file_path:
            headers = [("ETag", '"%s"' % etag), ("Accept-Ranges", "bytes")]
            rng = self.headers.get("Range")
            if rng and rng.startswith("bytes="):
                first, _, last = rng[6:].partition("-")
                first, last = int(first), min(int(last or len(package) - 1), len(package) - 1)
                headers.append(("Content-Range", "bytes %d-%d/%d" % (first, last, len(package))))
                self.answer(206, package[first:last + 1], "application/zip", headers)
            else:
                self.answer(200, package, "application/zip", headers)
        else:
            self.answer(404, b'{"error":404}')

    do_HEAD = do_GET

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        fields = {k: v[0] for k, v in parse_qs(body).items()} if "urlencoded" in (self.headers.get("Content-Type") or "") else body
        log("POST", self.path, fields if isinstance(fields, str) else json.dumps(fields, ensure_ascii=False))
        self.answer(200, b'{"error":0}')


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
server.daemon_threads = True
log("listening on http://127.0.0.1:%d" % server.server_address[1])
server.serve_forever()
