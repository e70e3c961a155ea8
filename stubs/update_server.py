#!/usr/bin/env python3
"""Stand-in for the update server, which these machines cannot reach.
python3 stubs/update_server.py DIR PORT listens on 127.0.0.1:PORT and answers each GET, in proxy
form (absolute URL) or plain, with the file in DIR named like the last part of the URL's path,
404 where there is none. The program reaches it through http_proxy."""
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(sys.argv[1], os.path.basename(urllib.parse.urlsplit(self.path).path))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
