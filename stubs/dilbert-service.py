#!/usr/bin/env python3
"""Stand-in for the strip service (www.torvatec.example) and the image host (assets.amuniversal.com).

A small HTTP proxy on 127.0.0.1 at the port given as its argument: each proxied request for
http://HOST/PATH is answered with the file service/HOST/PATH beside this script, and 404 where there is none."""
import http.server
import mimetypes
import os
import sys
import urllib.parse

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "service")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = os.path.join(ROOT, url.hostname or "", url.path.lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", mimetypes.guess_type(path)[0] or "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
