# Stand-in for the TorraNex licence server that eZajednica asks (LicenseManager, setting license_server_url).
# The real server can't be had: this one refuses every validation and every activation, always.
# Protocol: POST <url>/activate and <url>/validate with {"key":...,"machine":...} -> {"valid":false,"message":"..."}.
# Run: python3 license_server.py PORT   (listens on 127.0.0.1:PORT)
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"valid": False, "message": "Licencni ključ nije prihvaćen (zamena za licencni server ne izdaje licence)."}, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
