# Stand-in for the CA's web services: serves the CRL files of a folder (GET), answers RFC 3161
# time-stamp requests (POST /tsa) through `openssl ts -reply` and OCSP requests (POST to any
# other path) through `openssl ocsp` with the CA's index.
# Usage: pki_http.py HOST PORT FOLDER OPENSSL_CONFIG. With PKI_OWNER_PID set, it ends when that
# process has gone.
import os, subprocess, sys, tempfile, threading, time
from http.server import HTTPServer, BaseHTTPRequestHandler

host, port, folder, config = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(folder, os.path.basename(self.path))
        if os.path.isfile(path):
            with open(path, "rb") as f:
                self.answer(200, f.read(), "application/pkix-crl")
        else:
            self.answer(404, b"not found", "text/plain")

    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        ca = os.path.dirname(config)
        with tempfile.TemporaryDirectory() as tmp:
            q, r = os.path.join(tmp, "q"), os.path.join(tmp, "r")
            with open(q, "wb") as f:
                f.write(query)
            if self.path == "/tsa":
                args = ["ts", "-reply", "-config", config, "-section", "standin_tsa", "-queryfile", q, "-out", r]
            else:
                args = ["ocsp", "-index", os.path.join(ca, "index.txt"), "-CA", os.path.join(ca, "ca.crt"),
                        "-rsigner", os.path.join(ca, "ca.crt"), "-rkey", os.path.join(ca, "ca.key"), "-reqin", q, "-respout", r]
            run = subprocess.run(["openssl"] + args, capture_output=True)
            if run.returncode != 0:
                self.answer(500, run.stderr, "text/plain")
                return
            with open(os.path.join(tmp, "r"), "rb") as f:
                self.answer(200, f.read(), "application/timestamp-reply" if self.path == "/tsa" else "application/ocsp-response")


def watch_owner(pid):
    while True:
        time.sleep(1)
        try:
            os.kill(pid, 0)
        except OSError:
            os._exit(0)


if os.environ.get("PKI_OWNER_PID"):
    threading.Thread(target=watch_owner, args=(int(os.environ["PKI_OWNER_PID"]),), daemon=True).start()
HTTPServer((host, port), Handler).serve_forever()
