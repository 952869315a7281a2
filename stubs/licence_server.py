#!/usr/bin/env python3
"""Stand-in for the licence server (SelroNixLicensingClient's peer). It can't be had here, so this
one listens on localhost and ALWAYS refuses: every POST to /api/activate, /api/validate or
/api/deactivate answers not licensed, in the JSON form the client reads.
Start: python3 stubs/licence_server.py [port]   (default 5080), then run the program with
FO_LICENCE_SERVER=http://localhost:5080 so the licence page reaches it."""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"allowed": False, "status": "not_licensed",
                           "message": "This licence key is not valid for this product."}).encode()
        self.send_response(200 if self.path.startswith("/api/") else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 5080), Refuse).serve_forever()
