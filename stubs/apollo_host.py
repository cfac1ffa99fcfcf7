#!/usr/bin/env python3
"""Stand-in for Apollo (the Sunshine fork the daemon streams through), for manual runs only.

It stands in for three faces of one Apollo host, sharing one state:
  * the web API on https://127.0.0.1:47990 (the URL ApolloLocalPinApprover fixes; self-signed):
    POST /api/login checks {username,password} against the sidecar_creds.json the daemon reads
    (--creds) and sets a session cookie; GET /api/clients/list, POST /api/pin, /api/clients/update
    and /api/apps/close need that cookie (401 otherwise).
  * GameStream nvhttp on http://127.0.0.1:47989: /serverinfo (a persistent <uniqueid>, read by
    WindowsApolloProcessProbe) and the pairing handshake as a host (/pair getservercert,
    clientchallenge, serverchallengeresp, clientpairingsecret; /unpair).
  * GameStream over TLS on https://127.0.0.1:47984: /serverinfo (PairStatus 1 only for a client
    certificate it has paired) and /pair phrase=pairchallenge.
getservercert waits (up to 60 s) until a PIN is entered on the host through POST /api/pin; the
handshake then runs with that PIN, so the client's answers only check out when both sides hold the
same PIN, and clientpairingsecret is refused otherwise. A PIN posted while no GameStream client
waits stands for a TV's Moonlight waiting on the host: it is added to the client list at once.
Needs Python's `cryptography` (AES, RSA, X.509 are not in the stdlib): Debian's python3-cryptography.

  python3 stubs/apollo_host.py --creds "$TV_LAUNCHER_OUT/apollo/sidecar_creds.json" [--state DIR]
"""
import argparse, datetime, hashlib, http.server, json, os, secrets, ssl, threading, urllib.parse, uuid
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes
from cryptography.x509.oid import NameOID

lock = threading.Condition()
sessions = set()
pending = {}   # GameStream client uniqueid -> handshake state
state = {}     # persisted: uniqueid, named_certs


def log(msg):
    print(f"[apollo-stand-in] {msg}", flush=True)


def save():
    with open(os.path.join(ARGS.state, "state.json"), "w") as f:
        json.dump(state, f, indent=1)


def load_or_create_identity(state_dir):
    key_path, cert_path = os.path.join(state_dir, "host_key.pem"), os.path.join(state_dir, "host_cert.pem")
    if not os.path.exists(cert_path):
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Sunshine Gamestream Host")])
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(key.public_key())
                .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
                .not_valid_after(now + datetime.timedelta(days=3650))
                .add_extension(x509.SubjectAlternativeName([x509.DNSName("localhost"), x509.IPAddress(__import__("ipaddress").ip_address("127.0.0.1"))]), False)
                .sign(key, hashes.SHA256()))
        with open(key_path, "wb") as f:
            f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
        with open(cert_path, "wb") as f:
            f.write(cert.public_bytes(serialization.Encoding.PEM))
    with open(key_path, "rb") as f:
        key = serialization.load_pem_private_key(f.read(), None)
    with open(cert_path, "rb") as f:
        pem = f.read()
    return key, x509.load_pem_x509_certificate(pem), pem, key_path, cert_path


def aes(key, data, encrypt):
    c = Cipher(algorithms.AES(key), modes.ECB())
    op = c.encryptor() if encrypt else c.decryptor()
    return op.update(data) + op.finalize()


def xml(body, code=200):
    return f'<?xml version="1.0" encoding="utf-8"?><root status_code="{code}">{body}</root>'


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        pass

    def reply(self, status, body, ctype, headers=()):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        # .NET's PostAsJsonAsync sends the body chunked, without a Content-Length.
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            raw += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return raw

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urllib.parse.urlsplit(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        face = self.server.face
        if face == "web":
            raw = self.read_body()
            body = json.loads(raw) if raw.strip() else {}
            status, out, headers = web_api(method, url.path, body, self.headers.get("Cookie", ""))
            self.reply(status, json.dumps(out), "application/json", headers)
        else:
            peer = self.connection.getpeercert(binary_form=True) if face == "tls" else None
            self.reply(200, nvhttp(url.path, q, peer), "application/xml")


def web_api(method, path, body, cookie):
    if method == "POST" and path == "/api/login":
        with open(ARGS.creds) as f:
            creds = json.load(f)
        if body.get("username") != creds.get("username") or body.get("password") != creds.get("password"):
            log("login refused")
            return 401, {"status": False, "error": "Invalid credentials"}, []
        sid = secrets.token_hex(16)
        sessions.add(sid)
        return 200, {"status": True}, [("Set-Cookie", f"auth={sid}; Path=/; HttpOnly")]
    sid = next((c.split("=", 1)[1] for c in cookie.split("; ") if c.startswith("auth=")), "")
    if sid not in sessions:
        return 401, {"status": False, "error": "Unauthorized"}, []
    with lock:
        if method == "GET" and path == "/api/clients/list":
            certs = [{k: v for k, v in c.items() if k != "cert"} for c in state["named_certs"]]
            return 200, {"status": True, "named_certs": certs}, []
        if method == "POST" and path == "/api/pin":
            pin, name = str(body.get("pin", "")), str(body.get("name", ""))
            if len(pin) != 4 or not pin.isdigit():
                return 400, {"status": False, "error": "Pin must be 4 digits"}, []
            waiting = next((p for p in pending.values() if p.get("pin") is None), None)
            if waiting is not None:
                waiting["pin"], waiting["name"] = pin, name or waiting["name"]
                lock.notify_all()
                log(f"PIN entered for the waiting GameStream client '{waiting['name']}'")
            else:
                add_client(name or "Moonlight", None)
            return 200, {"status": True}, []
        if method == "POST" and path == "/api/clients/update":
            c = next((c for c in state["named_certs"] if c["uuid"] == body.get("uuid")), None)
            if c is None:
                return 200, {"status": False, "error": "Client not found"}, []
            for k in ("name", "display_mode", "perm", "do", "undo", "allow_client_commands", "enable_legacy_ordering", "always_use_virtual_display"):
                if k in body:
                    c[k] = body[k]
            save()
            log(f"client '{c['name']}' updated (perm={c['perm']:#x})")
            return 200, {"status": True}, []
        if method == "POST" and path == "/api/apps/close":
            log("apps/close")
            return 200, {"status": True}, []
    return 404, {"status": False, "error": "Not found"}, []


def add_client(name, cert_pem):
    c = {"uuid": str(uuid.uuid4()).upper(), "name": name, "perm": 0x1F00, "display_mode": "", "do": [], "undo": [],
         "allow_client_commands": True, "enable_legacy_ordering": True, "always_use_virtual_display": False, "cert": cert_pem}
    state["named_certs"].append(c)
    save()
    if cert_pem:
        TLS_CTX.load_verify_locations(cadata=cert_pem)
    log(f"client '{name}' added (uuid={c['uuid']})")
    return c


def known_cert(der):
    if der is None:
        return False
    return any(c.get("cert") and x509.load_pem_x509_certificate(c["cert"].encode()).public_bytes(serialization.Encoding.DER) == der
               for c in state["named_certs"])


def nvhttp(path, q, peer):
    cid = q.get("uniqueid", "")
    if path == "/serverinfo":
        paired = 1 if known_cert(peer) else 0
        return xml(f"<hostname>apollo-stand-in</hostname><appversion>7.1.431.-1</appversion><uniqueid>{state['uniqueid']}</uniqueid>"
                   f"<HttpsPort>{ARGS.https_port}</HttpsPort><ExternalPort>{ARGS.http_port}</ExternalPort><PairStatus>{paired}</PairStatus>"
                   f"<currentgame>0</currentgame><state>SUNSHINE_SERVER_FREE</state>")
    if path == "/unpair":
        with lock:
            pending.pop(cid, None)
        return xml("<paired>0</paired>")
    if path != "/pair":
        return xml("", 404)
    if q.get("phrase") == "pairchallenge":
        return xml(f"<paired>{1 if known_cert(peer) else 0}</paired>")
    with lock:
        if q.get("phrase") == "getservercert":
            p = {"pin": None, "name": q.get("devicename", "Moonlight"), "salt": bytes.fromhex(q["salt"]),
                 "clientcert": bytes.fromhex(q["clientcert"]).decode()}
            pending[cid] = p
            log(f"getservercert from '{p['name']}': waiting for the PIN to be entered on the host")
            if not lock.wait_for(lambda: p.get("pin") is not None or pending.get(cid) is not p, timeout=60) or pending.get(cid) is not p:
                pending.pop(cid, None)
                return xml("<paired>0</paired>")
            p["key"] = hashlib.sha256(p["salt"] + p["pin"].encode()).digest()[:16]
            return xml(f"<paired>1</paired><plaincert>{HOST_CERT_PEM.hex().upper()}</plaincert>")
        p = pending.get(cid)
        if p is None or "key" not in p:
            return xml("<paired>0</paired>")
        if "clientchallenge" in q:
            challenge = aes(p["key"], bytes.fromhex(q["clientchallenge"]), False)
            p["server_secret"], p["server_challenge"] = secrets.token_bytes(16), secrets.token_bytes(16)
            digest = hashlib.sha256(challenge + HOST_CERT.signature + p["server_secret"]).digest()
            return xml(f"<paired>1</paired><challengeresponse>{aes(p['key'], digest + p['server_challenge'], True).hex().upper()}</challengeresponse>")
        if "serverchallengeresp" in q and "server_secret" in p:
            p["client_hash"] = aes(p["key"], bytes.fromhex(q["serverchallengeresp"]), False)
            signature = HOST_KEY.sign(p["server_secret"], padding.PKCS1v15(), hashes.SHA256())
            return xml(f"<paired>1</paired><pairingsecret>{(p['server_secret'] + signature).hex().upper()}</pairingsecret>")
        if "clientpairingsecret" in q and "client_hash" in p:
            del pending[cid]
            raw = bytes.fromhex(q["clientpairingsecret"])
            client_secret, signature = raw[:16], raw[16:]
            client_cert = x509.load_pem_x509_certificate(p["clientcert"].encode())
            expected = hashlib.sha256(p["server_challenge"] + client_cert.signature + client_secret).digest()
            try:
                client_cert.public_key().verify(signature, client_secret, padding.PKCS1v15(), hashes.SHA256())
                signed = True
            except Exception:
                signed = False
            if not signed or expected != p["client_hash"]:
                log(f"pairing with '{p['name']}' refused: the client's answers do not match the PIN")
                return xml("<paired>0</paired>")
            add_client(p["name"], p["clientcert"])
            return xml("<paired>1</paired>")
    return xml("<paired>0</paired>")


def serve(port, face, ctx=None):
    srv = http.server.ThreadingHTTPServer((ARGS.bind, port), Handler)
    srv.face = face
    if ctx:
        srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    log(f"{face} listening on {ARGS.bind}:{port}")


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--creds", required=True, help="the sidecar_creds.json the daemon reads")
    ap.add_argument("--state", default="/tmp/apollo-stand-in")
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--web-port", type=int, default=47990)
    ap.add_argument("--http-port", type=int, default=47989)
    ap.add_argument("--https-port", type=int, default=47984)
    ARGS = ap.parse_args()
    os.makedirs(ARGS.state, exist_ok=True)
    HOST_KEY, HOST_CERT, HOST_CERT_PEM, key_path, cert_path = load_or_create_identity(ARGS.state)
    try:
        with open(os.path.join(ARGS.state, "state.json")) as f:
            state.update(json.load(f))
    except FileNotFoundError:
        state.update(uniqueid=str(uuid.uuid4()).upper(), named_certs=[])
        save()
    web_ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    web_ctx.load_cert_chain(cert_path, key_path)
    TLS_CTX = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS_CTX.load_cert_chain(cert_path, key_path)
    TLS_CTX.verify_mode = ssl.CERT_OPTIONAL
    TLS_CTX.verify_flags |= ssl.VERIFY_X509_PARTIAL_CHAIN
    for c in state["named_certs"]:
        if c.get("cert"):
            TLS_CTX.load_verify_locations(cadata=c["cert"])
    serve(ARGS.web_port, "web", web_ctx)
    serve(ARGS.http_port, "http")
    serve(ARGS.https_port, "tls", TLS_CTX)
    log(f"uniqueid {state['uniqueid']}, {len(state['named_certs'])} paired client(s)")
    threading.Event().wait()
