#!/usr/bin/env python3
"""Stand-in for the Home Assistant webhook receiver (POST /api/webhook/<id>).

HaWebhookNotifier posts JSON events (game_starting, game_ready, session_stopped, sync_done,
sync_error, each with launch_id) to config.json integrations.home_assistant.webhook_url. Point
that URL at http://127.0.0.1:<port>/api/webhook/<any id>. Each event received is printed to
stdout as one JSON line and appended to the log file; GET /events returns the events received
so far (a JSON list), so a run can check what arrived.

    python3 stubs/ha_webhook_receiver.py <port> [log file (default ha_events.log)]
"""
import json
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

EVENTS = []
LOCK = threading.Lock()
LOG_PATH = "ha_events.log"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            payload = json.loads(body or b"null")
        except ValueError:
            self.send_response(400)
            self.end_headers()
            return
        record = {"received_at": datetime.now(timezone.utc).isoformat(), "path": self.path, "payload": payload}
        line = json.dumps(record, ensure_ascii=False)
        with LOCK:
            EVENTS.append(record)
            with open(LOG_PATH, "a", encoding="utf-8") as f:
                f.write(line + "\n")
        print(line, flush=True)
        self.send_response(200)
        self.end_headers()

    def do_GET(self):
        if self.path != "/events":
            self.send_response(404)
            self.end_headers()
            return
        with LOCK:
            data = json.dumps(EVENTS).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    if len(sys.argv) > 2:
        LOG_PATH = sys.argv[2]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"HA webhook stand-in on http://127.0.0.1:{sys.argv[1]}/api/webhook/<id>, log {LOG_PATH}", flush=True)
    server.serve_forever()
