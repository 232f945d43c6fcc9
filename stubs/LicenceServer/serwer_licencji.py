#!/usr/bin/env python3
# Replacement for the maker's licence server, on 127.0.0.1: it answers every licence question
# (GET /licencja?klucz=...) with a refusal, "NIE", always.
# Usage: serwer_licencji.py PORT
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Odmowa(BaseHTTPRequestHandler):
    def do_GET(self):
        odpowiedz = b"NIE"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(odpowiedz)))
        self.end_headers()
        self.wfile.write(odpowiedz)
        print(f"serwer licencji: {self.path} -> NIE", flush=True)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Odmowa).serve_forever()
