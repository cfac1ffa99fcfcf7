#!/usr/bin/env python3
"""Stand-in for an LG webOS TV (TV power job): the SSAP WebSocket the TV serves on its LAN
address, and its Wake-on-LAN NIC (UDP).

SSAP: `register` without a known client-key shows a PROMPT pairing (answered first with
{"pairingType":"PROMPT"}), which this TV accepts after --prompt-delay seconds (or refuses with
--deny) and answers `registered` with a new client-key. A `register` that carries a key this TV
issued is accepted without prompting. `ssap://system.launcher/launch` launches an installed app
(--app, default the PC Games app id) once registered; others get an error. Wake-on-LAN: every UDP
datagram on the WoL port is checked to be a magic packet (6 x FF + 16 x MAC) for this TV's MAC.
With --off the SSAP port is closed until a magic packet for this TV's MAC arrives.

Ports and MAC come from the daemon's config.json (--config: tv_power_shortcut.ssap_port, wol_port,
tv_mac) or from --ssap-port/--wol-port/--mac. Everything it does is logged to stdout (and --log).
Python 3, stdlib only.
"""
import argparse, base64, hashlib, json, os, secrets, socket, struct, threading, time

GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


class Tv:
    def __init__(self, args):
        self.args = args
        self.mac = bytes.fromhex("".join(c for c in args.mac if c in "0123456789abcdefABCDEF"))
        self.keys = set()
        self.running_app = None
        self.on = not args.off
        self.lock = threading.Lock()
        if args.state and os.path.exists(args.state):
            self.keys = set(json.load(open(args.state)).get("client_keys", []))

    def log(self, text):
        line = time.strftime("%H:%M:%S ") + text
        print(line, flush=True)
        if self.args.log:
            with open(self.args.log, "a") as f:
                f.write(line + "\n")

    def save(self):
        if self.args.state:
            with open(self.args.state, "w") as f:
                json.dump({"client_keys": sorted(self.keys)}, f)

    # ---- Wake-on-LAN -------------------------------------------------------------------------
    def wol_loop(self):
        udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        udp.bind((self.args.host, self.args.wol_port))
        self.log(f"wol: listening on udp {self.args.host}:{self.args.wol_port} for {self.mac.hex(':').upper()}")
        while True:
            data, peer = udp.recvfrom(2048)
            magic = len(data) == 102 and data[:6] == b"\xff" * 6
            target = data[6:12] if magic and data[6:] == data[6:12] * 16 else None
            if target is None:
                self.log(f"wol: {len(data)} bytes from {peer[0]}: not a magic packet")
            elif target != self.mac:
                self.log(f"wol: magic packet from {peer[0]} for {target.hex(':').upper()}: not this TV")
            else:
                self.log(f"wol: magic packet from {peer[0]} for {target.hex(':').upper()}: matches, TV on")
                with self.lock:
                    woke, self.on = not self.on, True
                if woke:
                    threading.Thread(target=self.ssap_loop, daemon=True).start()

    # ---- SSAP over WebSocket -----------------------------------------------------------------
    def ssap_loop(self):
        srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        srv.bind((self.args.host, self.args.ssap_port))
        srv.listen(8)
        self.log(f"ssap: listening on ws://{self.args.host}:{self.args.ssap_port}")
        while True:
            conn, peer = srv.accept()
            threading.Thread(target=self.client, args=(conn, peer), daemon=True).start()

    def client(self, conn, peer):
        with conn:
            try:
                if not handshake(conn):
                    self.log(f"ssap: {peer[0]} sent no WebSocket upgrade, closed")
                    return
                registered = False
                while True:
                    opcode, payload = read_frame(conn)
                    if opcode == 8:
                        send_frame(conn, 8, payload[:2])
                        return
                    if opcode == 9:
                        send_frame(conn, 10, payload)
                    elif opcode == 1:
                        registered = self.message(conn, peer, json.loads(payload), registered)
            except (ConnectionError, ValueError, OSError) as e:
                self.log(f"ssap: {peer[0]} connection ended ({e.__class__.__name__})")

    def message(self, conn, peer, msg, registered):
        mid, kind, payload = msg.get("id"), msg.get("type"), msg.get("payload") or {}
        send = lambda obj: send_frame(conn, 1, json.dumps(obj).encode())
        if kind == "register":
            key = payload.get("client-key")
            if key and key in self.keys:
                self.log(f"ssap: register from {peer[0]} with known client-key: accepted without prompt")
                send({"type": "registered", "id": mid, "payload": {"client-key": key}})
                return True
            self.log(f"ssap: register from {peer[0]} ({payload.get('pairingType')}): prompt shown on TV")
            send({"type": "response", "id": mid, "payload": {"pairingType": "PROMPT", "returnValue": True}})
            time.sleep(self.args.prompt_delay)
            if self.args.deny:
                self.log("ssap: prompt refused")
                send({"type": "error", "id": mid, "error": "403 User denied access", "payload": {}})
                return False
            key = secrets.token_hex(16)
            with self.lock:
                self.keys.add(key)
                self.save()
            self.log(f"ssap: prompt accepted, client-key {key} issued")
            send({"type": "registered", "id": mid, "payload": {"client-key": key}})
            return True
        if kind == "request" and msg.get("uri") == "ssap://system.launcher/launch":
            app = payload.get("id")
            if not registered:
                self.log(f"ssap: launch {app} refused: not registered")
                send({"type": "error", "id": mid, "error": "401 insufficient permissions (not registered)", "payload": {}})
            elif app not in self.args.app:
                self.log(f"ssap: launch {app} refused: no such app (installed: {', '.join(self.args.app)})")
                send({"type": "error", "id": mid, "error": "-101 application not found", "payload": {"returnValue": False}})
            else:
                self.running_app = app
                self.log(f"ssap: launch {app}: launched")
                send({"type": "response", "id": mid, "payload": {"returnValue": True, "id": app, "sessionId": secrets.token_hex(8)}})
            return registered
        self.log(f"ssap: unsupported {kind} {msg.get('uri')}")
        send({"type": "error", "id": mid, "error": "404 no such service or method", "payload": {}})
        return registered


def handshake(conn):
    data = b""
    while b"\r\n\r\n" not in data:
        chunk = conn.recv(4096)
        if not chunk or not data and not chunk[:1].isalpha():  # e.g. a TLS hello on this plain port
            return False
        data += chunk
    headers = {}
    for line in data.split(b"\r\n\r\n")[0].decode("latin-1").split("\r\n")[1:]:
        name, _, value = line.partition(":")
        headers[name.strip().lower()] = value.strip()
    key = headers.get("sec-websocket-key")
    if not key or "websocket" not in headers.get("upgrade", "").lower():
        return False
    accept = base64.b64encode(hashlib.sha1((key + GUID).encode()).digest()).decode()
    conn.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                  f"Sec-WebSocket-Accept: {accept}\r\n\r\n").encode())
    return True


def recv_exact(conn, n):
    buf = b""
    while len(buf) < n:
        chunk = conn.recv(n - len(buf))
        if not chunk:
            raise ConnectionError("peer closed")
        buf += chunk
    return buf


def read_frame(conn):
    """One message (continuation frames joined); client frames are masked."""
    message, first_opcode = b"", None
    while True:
        b0, b1 = recv_exact(conn, 2)
        opcode, length = b0 & 0x0F, b1 & 0x7F
        if length == 126:
            length = struct.unpack(">H", recv_exact(conn, 2))[0]
        elif length == 127:
            length = struct.unpack(">Q", recv_exact(conn, 8))[0]
        mask = recv_exact(conn, 4) if b1 & 0x80 else b"\0\0\0\0"
        data = bytes(c ^ mask[i % 4] for i, c in enumerate(recv_exact(conn, length)))
        if opcode >= 8:
            return opcode, data
        first_opcode = first_opcode if opcode == 0 else opcode
        message += data
        if b0 & 0x80:
            return first_opcode, message


def send_frame(conn, opcode, data):
    n = len(data)
    head = bytes([0x80 | opcode]) + (bytes([n]) if n < 126 else
                                     bytes([126]) + struct.pack(">H", n) if n < 65536 else
                                     bytes([127]) + struct.pack(">Q", n))
    conn.sendall(head + data)


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    p.add_argument("--config", help="daemon config.json to take ssap_port, wol_port and tv_mac from")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--ssap-port", type=int)
    p.add_argument("--wol-port", type=int)
    p.add_argument("--mac")
    p.add_argument("--app", action="append", help="installed app id (repeatable)")
    p.add_argument("--prompt-delay", type=float, default=1.0, help="seconds before the pairing prompt is accepted")
    p.add_argument("--deny", action="store_true", help="refuse the pairing prompt")
    p.add_argument("--off", action="store_true", help="SSAP closed until a matching magic packet arrives")
    p.add_argument("--state", help="JSON file that keeps issued client keys across restarts")
    p.add_argument("--log")
    args = p.parse_args()
    tvp = {}
    if args.config:
        tvp = json.load(open(args.config, encoding="utf-8-sig")).get("tv_power_shortcut", {})
    args.ssap_port = args.ssap_port or tvp.get("ssap_port") or 3000
    args.wol_port = args.wol_port or tvp.get("wol_port") or 9
    args.mac = args.mac or tvp.get("tv_mac") or ""
    args.app = args.app or ["com.sampledev.pcgames"]
    if len("".join(c for c in args.mac if c in "0123456789abcdefABCDEF")) != 12:
        p.error("a MAC is needed (--mac or tv_mac in --config)")
    tv = Tv(args)
    threading.Thread(target=tv.wol_loop, daemon=True).start()
    if tv.on:
        threading.Thread(target=tv.ssap_loop, daemon=True).start()
    else:
        tv.log("tv: off (SSAP closed until Wake-on-LAN)")
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
