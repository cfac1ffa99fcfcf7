#!/usr/bin/env python3
"""Stand-in for the diagnostics upload server (jobs-and-hosts.md B10) that DiagnosticsUploadService
posts the diagnostics export to. Point the daemon at it with
TV_LAUNCHER_DIAGNOSTICS_UPLOAD_URL=http://127.0.0.1:<port>/upload.

POST /upload     stores the JSON body as <dir>/<code>.json and answers {"code": "<code>"} (400 for a
                 body that is not JSON). The code is the sequence number plus a hash of the body.
GET  /uploads    lists the stored codes with their sizes.
GET  /uploads/<code>  returns a stored document.
Usage: diagnostics_upload_receiver.py [--port 41099] [--dir /tmp/diag-uploads]
"""
import argparse
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    store_dir = "."

    def _answer(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _stored(self):
        return sorted(f[:-5] for f in os.listdir(self.store_dir) if f.endswith(".json"))

    def do_POST(self):
        if self.path.rstrip("/") != "/upload":
            return self._answer(404, {"error": "not_found"})
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            json.loads(raw)
        except ValueError:
            return self._answer(400, {"error": "body_is_not_json"})
        code = "DX-%04d-%s" % (len(self._stored()) + 1, hashlib.sha256(raw).hexdigest()[:6].upper())
        with open(os.path.join(self.store_dir, code + ".json"), "wb") as f:
            f.write(raw)
        print("stored %s (%d bytes)" % (code, len(raw)), flush=True)
        self._answer(200, {"code": code})

    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if parts == ["uploads"]:
            return self._answer(200, [{"code": c, "bytes": os.path.getsize(os.path.join(self.store_dir, c + ".json"))}
                                      for c in self._stored()])
        if len(parts) == 2 and parts[0] == "uploads" and parts[1] in self._stored():
            with open(os.path.join(self.store_dir, parts[1] + ".json"), "rb") as f:
                return self._answer(200, json.load(f))
        self._answer(404, {"error": "not_found"})


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=41099)
    ap.add_argument("--dir", default="/tmp/diag-uploads")
    args = ap.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    Handler.store_dir = args.dir
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
