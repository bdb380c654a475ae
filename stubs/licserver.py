#!/usr/bin/env python3
# Stand-in for the licence server, for runs and tests on Linux: it refuses
# every key. Usage: python3 licserver.py PORT [LOGFILE] (serves on 127.0.0.1).
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

LOG = sys.argv[2] if len(sys.argv) > 2 else None


class H(BaseHTTPRequestHandler):
    def do_POST(self):
        n = int(self.headers.get('Content-Length') or 0)
        q = {k: v[0] for k, v in parse_qs(self.rfile.read(n).decode('utf-8')).items()}
        act = q.get('action', '')
        if act in ('check', 'begin', 'done'):
            body = 'ok=0\nmsg=등록되지 않은 키입니다. (시험용 서버는 모든 키를 거절합니다)\n'
        elif act == 'step':
            body = 'ok=1\n'
        else:
            body = 'ok=0\nmsg=알 수 없는 요청\n'
        if LOG:
            with open(LOG, 'a', encoding='utf-8') as f:
                f.write('\t'.join(q.get(k, '') for k in ('action', 'code', 'msg', 'key')) + '\n')
                f.flush()
        b = body.encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), H).serve_forever()
