# Stand-in for the distribution server: serves the files under a folder over HTTPS on
# 127.0.0.1:443, with their Content-Length, and 404 where there is none.
# Usage: distribution_server.py FOLDER CERTIFICATE KEY
import functools, http.server, ssl, sys

folder, certificate, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
