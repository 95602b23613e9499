#!/usr/bin/env python3
# Stand-in for the release servers the host's update commands download from: GitHub's release
# pages and downloads (yt-dlp for --update-downloader, Real-ESRGAN for --install-upscaler). None
# of them can be reached from this machine, so this serves real files from a folder, on
# 127.0.0.1 only, at the paths the code requests:
#
#   <root>/<owner>/<repo>/releases/download/<tag>/<file>   served as it is
#   /<owner>/<repo>/releases/latest                        302 to .../releases/tag/<newest tag>
#   /<owner>/<repo>/releases/latest/download/<file>        302 to .../releases/download/<newest tag>/<file>
#   /<owner>/<repo>/releases/tag/<tag>                     200 when that tag's folder exists
#   anything else under <root>                             served as it is
#
# The code's own release addresses are https://github.com/...; an HTTPS client reaches them
# through this server only as its proxy (HTTPS_PROXY=http://127.0.0.1:PORT). For that the server
# answers CONNECT by speaking TLS with a certificate for the asked host, issued by a CA it makes
# on its first start in <tls>/ca.pem; a client trusts that CA only when told to
# (SSL_CERT_FILE=<tls>/ca.pem). What is served is then checked by the client's own rules: the
# pinned yt-dlp signature refuses a checksum list this server's publisher signed.
#
#   python3 stubs/release-server/serve.py --root DIR [--port 8765] [--tls DIR]
import argparse
import os
import re
import shutil
import ssl
import subprocess
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser(description="serve release files on 127.0.0.1")
ap.add_argument("--root", required=True, help="folder of files to serve")
ap.add_argument("--port", type=int, default=8765)
ap.add_argument("--tls", help="where the CA and host certificates go (default: <root>/../tls)")
args = ap.parse_args()
root = os.path.abspath(args.root)
tls = os.path.abspath(args.tls or os.path.join(root, os.pardir, "tls"))
os.makedirs(tls, exist_ok=True)
lock = threading.Lock()


def openssl(*a):
    subprocess.run(["openssl", *a], check=True, capture_output=True)


def ca():
    key, pem = os.path.join(tls, "ca.key"), os.path.join(tls, "ca.pem")
    if not os.path.exists(pem):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", pem, "-days", "7",
                "-subj", "/CN=Alvemex release stand-in CA",
                "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    return key, pem


def certificate_for(host):
    """A certificate for one host name, issued by the stand-in CA; made once and kept."""
    if not re.fullmatch(r"[A-Za-z0-9.-]+", host):
        raise ValueError("bad host name " + host)
    with lock:
        cakey, capem = ca()
        key, pem = os.path.join(tls, host + ".key"), os.path.join(tls, host + ".pem")
        if not os.path.exists(pem):
            csr, ext = os.path.join(tls, host + ".csr"), os.path.join(tls, host + ".ext")
            with open(ext, "w") as f:
                f.write(f"subjectAltName=DNS:{host}\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
            openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr, "-subj", "/CN=" + host)
            openssl("x509", "-req", "-in", csr, "-CA", capem, "-CAkey", cakey, "-CAcreateserial",
                    "-out", pem, "-days", "7", "-extfile", ext)
        return pem, key


def version_key(tag):
    return [int(p) if p.isdigit() else -1 for p in re.split(r"[.\-]", tag.lstrip("v"))]


def newest_tag(owner, repo):
    folder = os.path.join(root, owner, repo, "releases", "download")
    tags = [t for t in os.listdir(folder) if os.path.isdir(os.path.join(folder, t))] if os.path.isdir(folder) else []
    return max(tags, key=version_key) if tags else None


class Handler(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, *a, **kw):
        super().__init__(*a, directory=root, **kw)

    def release_route(self):
        """Answers GitHub's release redirects; True when it did."""
        path = self.path.split("?", 1)[0]
        m = re.fullmatch(r"/([^/]+)/([^/]+)/releases/latest(/download/[^/]+)?", path)
        if m:
            tag = newest_tag(m.group(1), m.group(2))
            if tag is None:
                self.send_error(404, "no release")
                return True
            where = f"/{m.group(1)}/{m.group(2)}/releases/" + (
                f"download/{tag}{m.group(3)[len('/download'):]}" if m.group(3) else f"tag/{tag}")
            self.send_response(302)
            self.send_header("Location", where)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return True
        m = re.fullmatch(r"/([^/]+)/([^/]+)/releases/tag/([^/]+)", path)
        if m:
            if not os.path.isdir(os.path.join(root, m.group(1), m.group(2), "releases", "download", m.group(3))):
                self.send_error(404, "no such release")
                return True
            body = f"<html><body>release {m.group(3)}</body></html>".encode()
            self.send_response(200)
            self.send_header("Content-Type", "text/html")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            if self.command == "GET":
                self.wfile.write(body)
            return True
        return False

    def do_GET(self):
        if not self.release_route():
            super().do_GET()

    def do_HEAD(self):
        if not self.release_route():
            super().do_HEAD()

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        try:
            pem, key = certificate_for(host)
        except (ValueError, subprocess.CalledProcessError) as e:
            self.send_error(502, str(e))
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(pem, key)
        try:
            self.connection = context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_error("TLS with the client failed: %s", e)
            self.close_connection = True
            return
        # The requests inside the tunnel are read and answered like any other.
        self.rfile = self.connection.makefile("rb", self.rbufsize)
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False


if shutil.which("openssl") is None:
    print("openssl is needed for the TLS side; plain HTTP still works")
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"serving {root} on http://127.0.0.1:{args.port}/ (CA for HTTPS clients: {os.path.join(tls, 'ca.pem')})", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
