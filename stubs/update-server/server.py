#!/usr/bin/env python3
"""Stand-in for TorraNex's eZajednica update server (the address in 'URL za proveru', system_settings update_url).

    python3 server.py PORT FOLDER

Serves over HTTPS on 127.0.0.1:PORT the packages in FOLDER (eZajednica-<version>.zip) and, at /manifest.json, the
UpdateManifest of the newest one (Version, PackageUrl, Sha256, Notes from eZajednica-<version>.txt, Mandatory).
Address it as https://localhost:PORT/...: Mono's TLS does not match the certificate's IP name.
At start it makes cert.pem/key.pem beside this file (self-signed for localhost and 127.0.0.1, openssl CLI) if missing,
and trusts cert.pem for Mono (cert-sync --user), then prints "ready". The subject is made unique: cert-sync --user keeps
its store in files named by subject hash and drops a certificate whose file a new one with the same subject replaced.
"""
import hashlib, http.server, json, pathlib, secrets, ssl, subprocess, sys

HERE = pathlib.Path(__file__).resolve().parent
CERT, KEY = HERE / "cert.pem", HERE / "key.pem"
PORT, FOLDER = int(sys.argv[1]), pathlib.Path(sys.argv[2]).resolve()


def version(p):
    return tuple(int(x) for x in p.stem.split("-", 1)[1].split("."))


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=str(FOLDER), **kwargs)

    def do_GET(self):
        if self.path != "/manifest.json":
            return super().do_GET()
        p = max(FOLDER.glob("eZajednica-*.zip"), key=version)
        notes = p.with_suffix(".txt")
        body = json.dumps({"Version": p.stem.split("-", 1)[1], "PackageUrl": f"https://localhost:{PORT}/{p.name}",
                           "Sha256": hashlib.sha256(p.read_bytes()).hexdigest(),
                           "Notes": notes.read_text(encoding="utf-8") if notes.exists() else "", "Mandatory": False}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if not CERT.exists():
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost/O=eZajednica update stand-in " + secrets.token_hex(4),
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1", "-keyout", str(KEY), "-out", str(CERT)],
                   check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", str(CERT)], check=True, capture_output=True)
server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("ready", flush=True)
server.serve_forever()
