#!/usr/bin/env python3
# Stands in for the WinPE authors' sites that EasyWin's PeDownload reads over https: sergeistrelec.name,
# pixeldrain.com and www.hirensbootcd.org. An HTTP proxy on 127.0.0.1 (EasyWin reaches it through http_proxy, set by
# stubs/run-easywin.sh): CONNECT to one of those hosts is answered with TLS (a certificate from the local CA that
# stubs/setup.sh makes) and the files setup.sh built in .state/pe/<host>/<path>; any other host gets 502 (no Internet).
# Usage: pe-sites.py <.state/pe> <port>
import http.server, os, shutil, ssl, sys

root, port = sys.argv[1], int(sys.argv[2])
HOSTS = {'sergeistrelec.name', 'pixeldrain.com', 'www.hirensbootcd.org'}
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(root, 'tls', 'site.pem'), os.path.join(root, 'tls', 'site.key'))


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        host, _, p = self.path.rpartition(':')
        if host not in HOSTS or p != '443':
            self.send_error(502)
            return
        self.send_response(200)
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile('rb'), self.connection.makefile('wb')
        self.close_connection = False

    def do_GET(self):
        host = (self.headers.get('Host') or '').split(':')[0]
        if not isinstance(self.connection, ssl.SSLSocket) or host not in HOSTS:
            self.send_error(502)
            return
        path = os.path.join(root, host, self.path.lstrip('/') + ('index.html' if self.path.endswith('/') else ''))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Type', 'text/html' if path.endswith('.html') else
                         'application/json' if path.endswith('/info') else 'application/octet-stream')
        self.send_header('Content-Length', str(os.path.getsize(path)))
        self.send_header('Connection', 'close')
        self.end_headers()
        with open(path, 'rb') as f:
            shutil.copyfileobj(f, self.wfile)


http.server.ThreadingHTTPServer(('127.0.0.1', port), Proxy).serve_forever()
