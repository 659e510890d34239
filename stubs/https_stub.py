"""Shared by the HTTPS stand-ins in stubs/: serves a handler on 127.0.0.1 (the given port, or a free
one) with the local test CA's server certificate ($GARSAZA_TEST_TLS, default ~/.garsaza-test-tls),
printing the port as the first stdout line."""
import http.server, os, ssl

def serve(handler, port=0):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    tls = os.environ.get("GARSAZA_TEST_TLS") or os.path.expanduser("~/.garsaza-test-tls")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(tls, "server.crt"), os.path.join(tls, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(server.server_address[1], flush=True)
    server.serve_forever()
