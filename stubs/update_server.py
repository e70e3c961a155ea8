#!/usr/bin/env python3
"""Stand-in for the update server, which these machines cannot reach.
python3 stubs/update_server.py DIR PORT listens on 127.0.0.1:PORT as the program's https_proxy: on
CONNECT it answers as the update server over TLS, with the certificate stubs/tls/server.crt, made
for updates.example when missing (the program trusts it after cert-sync --user stubs/tls/server.crt).
Each GET over TLS gets the file in DIR named like the last part of the URL's path; other GETs, and
names with no such file, get 404."""
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse

tls_dir = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tls")
crt, key = os.path.join(tls_dir, "server.crt"), os.path.join(tls_dir, "server.key")
if not os.path.isfile(crt):
    os.makedirs(tls_dir, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=updates.example", "-addext", "subjectAltName=DNS:updates.example",
                    "-keyout", key, "-out", crt], check=True, stderr=subprocess.DEVNULL)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(crt, key)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        path = os.path.join(sys.argv[1], os.path.basename(urllib.parse.urlsplit(self.path).path))
        if not isinstance(self.connection, ssl.SSLSocket) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
