"""Stand-in for the launcher's three HTTPS hosts on 127.0.0.1:443: game.example (announcements
and release manifest), game-portal.example (the download redirect) and the package host under
trycloudflare.com. It serves the files of one folder that stubs/world fills.
Usage: hosts.py <folder> <certificate> <key> <package host>"""
import functools, http.server, ssl, sys

folder, certificate, key, package_host = sys.argv[1:5]
FILES = {("game.example", "/launcher-duyurular.txt"), ("game.example", "/launcher-surum.txt"),
         (package_host, "/NorsaBex-YeniCA-Test.zip")}

class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        if (host, self.path) == ("game-portal.example", "/api.php?action=download"):
            self.send_response(302)
            self.send_header("Location", "https://%s/NorsaBex-YeniCA-Test.zip" % package_host)
            self.send_header("Content-Length", "0")
            self.end_headers()
        elif (host, self.path) in FILES:
            super().do_GET()
        else:
            self.send_error(404)

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(Handler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
