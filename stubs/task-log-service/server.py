#!/usr/bin/env python3
"""Stand-in for the account service's task-log endpoint, over HTTPS with the local test CA.
POST …/task-logs with a Bearer credential and {"events": [{"eventId": …, …}]} stores each event
under its eventId (a repeat replaces it) and answers {"acceptedEventIds": […]}; GET …/task-logs
answers {"events": [every stored event]}, so a caller can see what arrived.
Usage: server.py [PORT]  (0 or none: a free port; the port is the first line on stdout)."""
import http.server, json, os, sys, threading
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
import https_stub

events, lock = {}, threading.Lock()

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if not self.path.rstrip("/").endswith("/task-logs"): return self.json(404, {"error": "not found"})
        if not self.headers.get("Authorization", "").startswith("Bearer ") or len(self.headers["Authorization"]) <= 7:
            return self.json(401, {"error": "credential required"})
        received = [e for e in body.get("events", []) if isinstance(e, dict) and isinstance(e.get("eventId"), str)]
        with lock: events.update((e["eventId"], e) for e in received)
        self.json(200, {"acceptedEventIds": [e["eventId"] for e in received]})

    def do_GET(self):
        if not self.path.rstrip("/").endswith("/task-logs"): return self.json(404, {"error": "not found"})
        with lock: self.json(200, {"events": list(events.values())})

    def json(self, status, value):
        data = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args): pass

https_stub.serve(Handler, int(sys.argv[1]) if len(sys.argv) > 1 else 0)
