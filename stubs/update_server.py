#!/usr/bin/env python3
"""Stand-in for the SelroNix update and bug-report site (Updates.cs, BugReports.cs). It can't be had
here, so this one listens on localhost:
  GET  /api/downloads/<slug>  the release manifest of the file given (fileName, version, url,
                              sha256, sizeBytes), or 404 when none is given: "up to date".
  GET  /files/<name>          the release file itself.
  POST /api/bugs              keeps each report as a JSON file in the reports folder.
Start: python3 stubs/update_server.py [--tls PEM] PORT REPORTS_DIR [RELEASE_FILE VERSION], then run
the program with SELRONIX_SITE and SELRONIX_BUG_SITE set to http://localhost:PORT (https:// with
--tls). Updates.Parse takes only https download URLs, so the manifest names https on this host: a
download needs --tls, PEM holding the key and certificate for localhost, and that certificate
trusted by Mono (cert-sync --user CERT)."""
import hashlib, json, os, ssl, sys, time
from http.server import BaseHTTPRequestHandler, HTTPServer

ARGS = sys.argv[1:]
TLS = ARGS[ARGS.index("--tls") + 1] if "--tls" in ARGS else None
if TLS:
    ARGS.remove("--tls"); ARGS.remove(TLS)
PORT, REPORTS = int(ARGS[0]), ARGS[1]
RELEASE = ARGS[2] if len(ARGS) > 3 else None
VERSION = ARGS[3] if len(ARGS) > 3 else None


class Site(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.startswith("/api/downloads/") and RELEASE:
            data = open(RELEASE, "rb").read()
            name = os.path.basename(RELEASE)
            manifest = {"fileName": name, "version": VERSION, "sizeBytes": len(data),
                        "sha256": hashlib.sha256(data).hexdigest(),
                        "url": "https://%s/files/%s" % (self.headers.get("Host"), name)}
            self.answer(200, json.dumps(manifest).encode())
        elif RELEASE and self.path == "/files/" + os.path.basename(RELEASE):
            self.answer(200, open(RELEASE, "rb").read(), "application/octet-stream")
        else:
            self.answer(404, b"{}")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            body += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return body

    def do_POST(self):
        body = self.read_body()
        if self.path != "/api/bugs":
            return self.answer(404, b"{}")
        report = json.loads(body)
        ok = bool((report.get("description") or "").strip())
        if ok:
            os.makedirs(REPORTS, exist_ok=True)
            with open(os.path.join(REPORTS, "bug-%d.json" % time.time_ns()), "wb") as f:
                f.write(body)
        self.answer(200, json.dumps({"ok": ok, "message": "" if ok else "The report has no description."}).encode())


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", PORT), Site)
    if TLS:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(TLS)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
