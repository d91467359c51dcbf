#!/usr/bin/env python3
"""Stand-in for the launcher's update server (not the real one).

python3 stubs/sunucu.py [KLASOR] [PORT]   (defaults: stubs/sunucu, 8765)
Serves KLASOR on 127.0.0.1. /surum.json is built on each request from KLASOR/notlar.json
(surum, notlar), every file under KLASOR/dosyalar (dosyalar: ad, boy, sha) and
KLASOR/Baslatici.exe when it is there (baslatici). Every other path is the file itself."""
import functools, hashlib, http.server, json, os, sys

klasor = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "sunucu")
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


def kayit(yol, ad):
    with open(yol, "rb") as f:
        veri = f.read()
    return {"ad": ad, "boy": len(veri), "sha": hashlib.sha256(veri).hexdigest()}


def surum():
    with open(os.path.join(klasor, "notlar.json"), encoding="utf-8") as f:
        s = json.load(f)
    kok = os.path.join(klasor, "dosyalar")
    s["dosyalar"] = [kayit(os.path.join(d, a), os.path.relpath(os.path.join(d, a), kok).replace(os.sep, "/"))
                     for d, _, adlar in sorted(os.walk(kok)) for a in sorted(adlar)]
    exe = os.path.join(klasor, "Baslatici.exe")
    s["baslatici"] = kayit(exe, "Baslatici.exe") if os.path.isfile(exe) else None
    return json.dumps(s, ensure_ascii=False).encode("utf-8")


class Isleyici(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/surum.json":
            return super().do_GET()
        veri = surum()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)


http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Isleyici, directory=klasor)).serve_forever()
