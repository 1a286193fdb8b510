#!/usr/bin/env python3
"""Stands in for the two HTTPS servers the program calls, on 127.0.0.1:443 (https-setup.sh maps
the names there and makes the certificate):

- the upload server: POST https://uploads.example/roshopwatcher/submit_v11.php (UploadService),
  which takes one LocalOutbox envelope per request, keeps it as DIR/submission-<id>.json and
  answers {"ok": true, "submission_id": id, "status": "accepted" | "duplicate_submission"},
  or 400 with "ok": false for a body it rejects;
- the profile server: GET https://shop-profiles.example/roshopwatcher/profiles/current.json
  (CompatibilityProfiles.Update), which answers {"payload_base64", "signature_base64"}: the
  MemoryProfile JSON read from FILE at each request, signed with Ed25519 by
  stubs/profile-signing-key.pem (the public half is src/profile-public-key.txt) using openssl.

DIR/next-answers.json (uploads) and DIR/next-profile-answers.json (profiles) make the next
"count" requests take a given answer, so that the error paths can be tried by hand:
  {"count": 2, "code": 503, "retry_after": "45"}          HTTP 503 with Retry-After
  {"count": 1, "code": 200, "status": "queued"}           a 2xx with another status
  {"count": 1, "code": 200, "submission_id": "<32 hex>"}  a 2xx echoing another id
  {"count": 1, "bad_signature": true}                     (profiles) a signature that fails
A forced upload answer stores nothing. The file is removed when its count is used up.

Usage (as root): python3 stubs/https_standin.py --data DIR --profile-file FILE
"""
import argparse
import base64
import http.server
import json
import os
import re
import ssl
import subprocess
import sys
import tempfile
import threading

HERE = os.path.dirname(os.path.abspath(__file__))
UPLOAD_HOST, UPLOAD_PATH = "uploads.example", "/roshopwatcher/submit_v11.php"
PROFILE_HOST, PROFILE_PATH = "shop-profiles.example", "/roshopwatcher/profiles/current.json"
MAX_BODY = 5 * 1024 * 1024
SIGNING_KEY = os.path.join(HERE, "profile-signing-key.pem")
CERT, CERT_KEY = os.path.join(HERE, "build", "https", "server.crt"), os.path.join(HERE, "build", "https", "server.key")
BIND, PORT = "127.0.0.1", 443
control_lock = threading.Lock()
args = None


def take_forced_answer(name):
    """Uses one request of the control file DIR/name; returns its answer or None."""
    path = os.path.join(args.data, name)
    with control_lock:
        try:
            with open(path, encoding="utf-8") as f:
                control = json.load(f)
            count = int(control.get("count", 1))
        except (OSError, ValueError, AttributeError):
            return None
        if count <= 1:
            os.remove(path)
        else:
            control["count"] = count - 1
            write_atomic(path, json.dumps(control).encode("utf-8"))
        return control if count >= 1 else None


def write_atomic(path, data):
    fd, tmp = tempfile.mkstemp(dir=os.path.dirname(path), prefix=".tmp-")
    with os.fdopen(fd, "wb") as f:
        f.write(data)
    os.chmod(tmp, 0o644)
    os.replace(tmp, path)


def check_envelope(body):
    """Returns (submission_id, error) for a body as LocalOutbox writes it."""
    try:
        envelope = json.loads(body.decode("utf-8"))
    except (UnicodeDecodeError, ValueError):
        return None, "body is not UTF-8 JSON"
    if not isinstance(envelope, dict):
        return None, "body is not a JSON object"
    submission_id = envelope.get("submission_id")
    if envelope.get("schema") != "roshopwatcher.observations.v1":
        return None, "unknown schema"
    if not isinstance(submission_id, str) or not re.fullmatch("[0-9a-f]{32}", submission_id):
        return None, "submission_id must be 32 hex digits"
    if not isinstance(envelope.get("capture_id"), str) or not envelope["capture_id"]:
        return submission_id, "capture_id is missing"
    observations = envelope.get("observations")
    if not isinstance(observations, list) or not observations \
            or not all(isinstance(o, dict) and o.get("observation_id") for o in observations):
        return submission_id, "observations must be a non-empty list of listings with observation_id"
    return submission_id, None


def sign(payload, key):
    with tempfile.NamedTemporaryFile() as message:
        message.write(payload)
        message.flush()
        return subprocess.run(["openssl", "pkeyutl", "-sign", "-inkey", key, "-rawin", "-in", message.name],
                              check=True, stdout=subprocess.PIPE).stdout


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def answer(self, code, value, headers=()):
        data = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for name, content in headers:
            self.send_header(name, content)
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        path = self.path.split("?")[0]
        known = {(UPLOAD_HOST, UPLOAD_PATH): ("POST", self.upload), (PROFILE_HOST, PROFILE_PATH): ("GET", self.profile)}
        if (host, path) not in known:
            # Reads the body so that the connection stays usable.
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
            return self.answer(404, {"ok": False, "error": "not found"})
        allowed, handler = known[(host, path)]
        if method != allowed:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
            return self.answer(405, {"ok": False, "error": "method not allowed"}, [("Allow", allowed)])
        handler()

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def upload(self):
        try:
            length = int(self.headers.get("Content-Length"))
        except (TypeError, ValueError):
            self.close_connection = True
            return self.answer(411, {"ok": False, "error": "Content-Length required"})
        if length > MAX_BODY:
            self.close_connection = True
            return self.answer(413, {"ok": False, "error": "body over 5 MiB"})
        body = self.rfile.read(length)
        submission_id, error = check_envelope(body)
        forced = take_forced_answer("next-answers.json")
        if forced is not None:
            code = int(forced.get("code", 500))
            headers = [("Retry-After", str(forced["retry_after"]))] if "retry_after" in forced else []
            return self.answer(code, {"ok": code < 300, "submission_id": forced.get("submission_id", submission_id),
                                      "status": forced.get("status", "forced")}, headers)
        if not (self.headers.get("Content-Type") or "").lower().startswith("application/json"):
            return self.answer(415, {"ok": False, "error": "Content-Type must be application/json"})
        if error:
            return self.answer(400, {"ok": False, "submission_id": submission_id, "error": error})
        path = os.path.join(args.data, "submission-" + submission_id + ".json")
        with control_lock:
            status = "duplicate_submission" if os.path.exists(path) else "accepted"
            if status == "accepted":
                write_atomic(path, body)
        self.answer(200, {"ok": True, "submission_id": submission_id, "status": status})

    def profile(self):
        forced = take_forced_answer("next-profile-answers.json")
        if forced is not None and "code" in forced:
            return self.answer(int(forced["code"]), {"ok": False, "error": "forced"})
        try:
            with open(args.profile_file, encoding="utf-8") as f:
                profile = json.load(f)
            if not isinstance(profile, dict) or not {"Sha256", "ImageSize", "WorldRvas", "MapRva"} <= profile.keys():
                raise ValueError("not a MemoryProfile")
        except (OSError, ValueError) as e:
            return self.answer(503, {"ok": False, "error": "no profile: " + str(e)})
        payload = json.dumps(profile, ensure_ascii=False).encode("utf-8")
        signature = bytearray(sign(payload, SIGNING_KEY))
        if forced is not None and forced.get("bad_signature"):
            signature[0] ^= 1
        self.answer(200, {"payload_base64": base64.b64encode(payload).decode("ascii"),
                          "signature_base64": base64.b64encode(bytes(signature)).decode("ascii")})


def main():
    global args
    parser = argparse.ArgumentParser(description="HTTPS stand-ins for uploads.example and shop-profiles.example")
    parser.add_argument("--data", required=True, help="folder of accepted submissions and control files")
    parser.add_argument("--profile-file", required=True, help="MemoryProfile JSON (Ragexe.exe --profile)")
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, CERT_KEY)
    server = http.server.ThreadingHTTPServer((BIND, PORT), Handler)
    # The handshake runs in each request's thread, so a stalled client cannot hold accept().
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("https_standin: serving %s and %s on %s:%d" % (UPLOAD_HOST, PROFILE_HOST, BIND, PORT),
          file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
