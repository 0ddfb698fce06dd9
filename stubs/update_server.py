#!/usr/bin/env python3
# Stand-in for the update page (not the real page): it answers every GET with the version given
# on its command line, as the first line of a plain-text body. UpdateChecker reads that line.
# Usage: python3 stubs/update_server.py VERSION [PORT]   (listens on 127.0.0.1, port 8765 by default)
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

version = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = (version + "\n").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
