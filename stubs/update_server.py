#!/usr/bin/env python3
"""Stand-in for the update server, which can't be had here.

Serves the zip files of a folder from 127.0.0.1: any address ending in '/' gives a page with one
href="X.zip" link a line for each X.zip in the folder, and any other address gives the file of the
folder named by its last part (X.zip, X.zip-VerInfo.txt). It also answers requests sent to it as an
HTTP proxy (an absolute address in the request line), so a program started with
http_proxy=http://127.0.0.1:PORT reaches it under the address written in its code.

Usage: python3 stubs/update_server.py FOLDER [PORT]   (port 8765 by default)
"""
import html
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    folder = '.'

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path.endswith('/'):
            zips = sorted(f for f in os.listdir(self.folder) if f.lower().endswith('.zip'))
            lines = ['<html><body>'] + ['<a href="%s">%s</a><br>' % (html.escape(z), html.escape(z)) for z in zips]
            self.send(200, 'text/html', ('\n'.join(lines + ['</body></html>']) + '\n').encode())
            return
        name = urllib.parse.unquote(path.rsplit('/', 1)[-1])
        file = os.path.join(self.folder, name)
        if name and os.path.isfile(file):
            with open(file, 'rb') as f:
                self.send(200, 'application/octet-stream', f.read())
        else:
            self.send(404, 'text/plain', b'not found\n')

    def send(self, status, kind, body):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    Handler.folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
