#!/usr/bin/env python3
"""Stand-ins for the two outside servers that Service1 calls, on 127.0.0.1:
the IP-check page (HTTP, port 80) and the dynamic-DNS update server (HTTPS, port 443).
Usage: servers.py USER PASSWORD RUNDIR (RUNDIR holds update.crt, update.key and update.log)."""
import base64, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

user, password, run = sys.argv[1:4]
hosts, lock = {}, threading.Lock()


class CheckIP(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer(200, "<html><body>Current IP Address: %s</body></html>" % self.client_address[0])

    def answer(self, code, text):
        body = text.encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Update(CheckIP):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        hostname, myip = query.get("hostname", [""])[0], query.get("myip", [""])[0]
        auth = self.headers.get("Authorization", "")
        name, _, secret = (base64.b64decode(auth[6:]).decode() if auth.startswith("Basic ") else "").partition(":")
        with lock:
            if (name, secret) != (user, password):
                code, reply = 401, "badauth"
            else:
                code, reply = 200, ("nochg " if hosts.get(hostname) == myip else "good ") + myip
                hosts[hostname] = myip
            with open(run + "/update.log", "a") as log:
                log.write("%s %s %s %s\n" % (hostname, myip, name, reply))
        self.answer(code, reply)


checkip = ThreadingHTTPServer(("127.0.0.1", 80), CheckIP)
update = ThreadingHTTPServer(("127.0.0.1", 443), Update)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(run + "/update.crt", run + "/update.key")
update.socket = tls.wrap_socket(update.socket, server_side=True)
threading.Thread(target=checkip.serve_forever, daemon=True).start()
update.serve_forever()
