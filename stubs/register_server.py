#!/usr/bin/env python3
# Stand-in for the device registration server, on 127.0.0.1 (port from the first argument,
# default 5080). POST /api/core/device/register reads the posted device JSON and answers with a
# key derived from its AuthKeys and client_code, so the same device always gets the same key.
# Each request is logged on standard error.
import hashlib, json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length', 0)))
        body = b''
        while True:
            size = int(self.rfile.readline().split(b';')[0], 16)
            if size == 0:
                self.rfile.readline()
                return body
            body += self.rfile.read(size)
            self.rfile.readline()

    def answer(self, code, reply):
        data = json.dumps(reply).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.read_body()
        if self.path != '/api/core/device/register':
            return self.answer(404, {'status': False, 'message': 'not found'})
        if not self.headers.get('APIKEY'):
            return self.answer(401, {'status': False, 'message': 'APIKEY header missing'})
        device = json.loads(body)
        keys = device.get('AuthKeys') or []
        client = device.get('client_code') or 0
        if client == 0 or not keys:
            return self.answer(200, {'status': False, 'message': 'client code and device keys are required'})
        pairs = sorted('%s=%s' % (k.get('Name'), k.get('Key')) for k in keys)
        key = hashlib.sha256(('%s|%s' % (client, ';'.join(pairs))).encode()).hexdigest()[:32]
        cookie = hashlib.sha256(('cookie|' + key).encode()).hexdigest()[:32]
        self.answer(200, {'status': True, 'key': key, 'authCookie': cookie})

    def do_GET(self):
        self.answer(404, {'status': False, 'message': 'not found'})


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    HTTPServer(('127.0.0.1', port), Handler).serve_forever()
