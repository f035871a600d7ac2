#!/usr/bin/env python3
"""Stand-in for the maker's update server (the address in Bookshelf/update-channel.xml).

Serves over HTTPS on https://localhost:8443/
  /update.xml        a signed-update document for the installer named on the command line,
                     signed with signing-key.pem (its public half is in update-channel.xml);
  /LibrarySetup.exe  that installer, read from disk on every request.
On its first start it makes a TLS certificate for localhost (openssl); each start adds it to Mono's
trusted certificates of the current user (cert-sync --user).

    python3 server.py path/to/LibrarySetup.exe --version 2.1.35 [--notes "What is new"]
"""
import argparse
import base64
import hashlib
import http.server
import os
import ssl
import subprocess
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = 8443
BASE = "https://localhost:%d/" % PORT


def der_integers(der):
    """The integers of a DER SEQUENCE such as a PKCS#1 RSAPrivateKey."""
    def length(position):
        first = der[position]
        if first < 0x80:
            return first, position + 1
        count = first & 0x7F
        return int.from_bytes(der[position + 1:position + 1 + count], "big"), position + 1 + count
    _, position = length(1)
    values = []
    while position < len(der):
        size, start = length(position + 1)
        values.append(int.from_bytes(der[start:start + size], "big"))
        position = start + size
    return values


def sign(data):
    """RSA-SHA256 PKCS#1 v1.5 signature made with signing-key.pem."""
    with open(os.path.join(HERE, "signing-key.pem")) as key:
        text = "".join(line for line in key.read().splitlines() if not line.startswith("-----"))
    _, modulus, _, exponent = der_integers(base64.b64decode(text))[:4]
    digest_info = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(data).digest()
    size = (modulus.bit_length() + 7) // 8
    block = b"\x00\x01" + b"\xff" * (size - 3 - len(digest_info)) + b"\x00" + digest_info
    return pow(int.from_bytes(block, "big"), exponent, modulus).to_bytes(size, "big")


def signed_update(installer, version, notes):
    with open(installer, "rb") as file:
        data = file.read()
    payload = ("<release><version>%s</version><installer>%sLibrarySetup.exe</installer><length>%d</length>"
               "<sha256>%s</sha256><notes>%s</notes></release>" % (
                   escape(version), BASE, len(data), hashlib.sha256(data).hexdigest(), escape(notes))).encode("utf-8")
    return ("<signed-update><payload>%s</payload><signature>%s</signature></signed-update>" % (
        base64.b64encode(payload).decode(), base64.b64encode(sign(payload)).decode())).encode("utf-8")


def tls_context():
    certificate, key = os.path.join(HERE, "localhost.crt"), os.path.join(HERE, "localhost.key")
    if not os.path.exists(certificate):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", certificate], check=True)
    # cert-sync files a certificate under its subject's hash: a new localhost certificate first takes an older one's
    # file and is then dropped with it as stale, so a second run trusts it again.
    for _ in range(2):
        subprocess.run(["cert-sync", "--quiet", "--user", certificate], check=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate, key)
    return context


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the library's update server.")
    parser.add_argument("installer")
    parser.add_argument("--version", required=True)
    parser.add_argument("--notes", default="")
    arguments = parser.parse_args()
    document = signed_update(arguments.installer, arguments.version, arguments.notes)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/update.xml":
                body, kind = document, "application/xml"
            elif self.path == "/LibrarySetup.exe":
                with open(arguments.installer, "rb") as file:
                    body, kind = file.read(), "application/octet-stream"
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("localhost", PORT), Handler)
    server.socket = tls_context().wrap_socket(server.socket, server_side=True)
    print("Serving version %s of %s at %supdate.xml" % (arguments.version, arguments.installer, BASE), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
