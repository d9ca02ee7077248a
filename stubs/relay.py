#!/usr/bin/env python3
"""Stand-in for the DalsaRio support server (outside code), for trying the client on this machine.

A small WebSocket relay over TLS: customers (ws/customer, ws/laboratory) register and get a code,
operators (ws/operator, bearer token required) see the online customers, request assistance, the
customer consents, and the binary frames of a session are forwarded unchanged between its two
ends. Messages are the client's JSON (Type, Code, Text, SessionId, ...). Standard library only.

    python3 stubs/relay.py --cert support.crt --key support.key [--port 443] [--www DIR]

--www serves the files of DIR over HTTPS GET on the same port (update feed and download).
"""
import argparse, asyncio, base64, datetime, hashlib, json, os, ssl, struct, uuid

GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
CONSENT_SECONDS = 60


class Peer:
    def __init__(self, reader, writer, role, headers):
        self.reader, self.writer, self.role = reader, writer, role
        self.lock = asyncio.Lock()
        self.session = None
        computer = headers.get("x-melvolix-computer", "")
        try:
            self.computer = base64.b64decode(computer).decode("utf-8") if computer else "?"
        except ValueError:
            self.computer = "?"
        device = headers.get("x-melvolix-device", "") or str(uuid.uuid4())
        self.code = "%09d" % (int(hashlib.sha256(device.encode()).hexdigest(), 16) % 10**9)

    async def send_frame(self, opcode, data):
        head = bytes([0x80 | opcode])
        n = len(data)
        head += bytes([n]) if n < 126 else bytes([126]) + struct.pack(">H", n) if n < 65536 else bytes([127]) + struct.pack(">Q", n)
        async with self.lock:
            self.writer.write(head + data)
            await self.writer.drain()

    async def send(self, type_, **values):
        values["Type"] = type_
        await self.send_frame(1, json.dumps(values).encode())


class Session:
    def __init__(self, operator, customer, laboratory):
        self.id = str(uuid.uuid4())
        self.operator, self.customer, self.laboratory = operator, customer, laboratory
        self.connected = False
        self.started = None

    def other(self, peer):
        return self.customer if peer is self.operator else self.operator


class Relay:
    def __init__(self):
        self.customers = {}
        self.operators = set()
        self.sessions = {}

    def client_list(self):
        return [{"Code": c.code, "ClientName": None, "ComputerName": c.computer, "Laboratory": c.role == "laboratory",
                 "Busy": c.session is not None, "Resumable": False, "Seconds": 0} for c in self.customers.values()]

    async def broadcast_clients(self):
        for op in list(self.operators):
            await safe(op.send("clients", Clients=self.client_list()))

    async def end(self, session, text, skip=None):
        if self.sessions.pop(session.id, None) is None:
            return
        for peer in (session.operator, session.customer):
            peer.session = None
            if peer is not skip:
                await safe(peer.send("ended", SessionId=session.id, Text=text))
        await self.broadcast_clients()

    async def expire(self, session):
        await asyncio.sleep(CONSENT_SECONDS)
        if session.id in self.sessions and not session.connected:
            await self.end(session, "Il cliente non ha risposto alla richiesta.")

    async def on_message(self, peer, m):
        kind = m.get("Type")
        session = peer.session
        if kind == "ping":
            await peer.send("pong")
        elif kind == "request" and peer.role == "operator":
            target = self.customers.get((m.get("Code") or "").replace(" ", ""))
            if target is None:
                await peer.send("error", Text="Cliente non collegato.")
            elif target.session is not None or session is not None:
                await peer.send("error", Text="Cliente già in assistenza.")
            else:
                lab = target.role == "laboratory"
                s = Session(peer, target, lab)
                self.sessions[s.id] = peer.session = target.session = s
                await peer.send("pending", SessionId=s.id, Laboratory=lab)
                if lab:
                    await self.connect(s)
                else:
                    name = m.get("ClientName") or "il tecnico"
                    await target.send("consent_required", SessionId=s.id, ExpiresIn=CONSENT_SECONDS,
                                      Text="Richiesta di assistenza per " + name + ". Consenti il collegamento?")
                    asyncio.ensure_future(self.expire(s))
                await self.broadcast_clients()
        elif kind == "consent" and session is not None and peer is session.customer and m.get("SessionId") == session.id:
            if m.get("Accepted"):
                await self.connect(session)
            else:
                await self.end(session, "Il cliente ha rifiutato l'assistenza.")
        elif kind in ("session_started", "assistance_heartbeat") and session is not None and session.connected and peer is session.operator:
            if session.started is None:
                session.started = datetime.datetime.now(datetime.timezone.utc)
            elapsed = int((datetime.datetime.now(datetime.timezone.utc) - session.started).total_seconds())
            await peer.send("assistance_started", SessionId=session.id, StartedAt=session.started.isoformat(), ElapsedSeconds=elapsed)
        elif kind == "disconnect" and session is not None:
            await self.end(session, "Assistenza terminata dall'altra parte.", skip=peer)
            await safe(peer.send("ended", SessionId=session.id, Text="Assistenza terminata."))

    async def connect(self, session):
        session.connected = True
        for peer in (session.operator, session.customer):
            await peer.send("connected", SessionId=session.id, Laboratory=session.laboratory)

    async def on_binary(self, peer, data):
        if peer.session is not None and peer.session.connected:
            await safe(peer.session.other(peer).send_frame(2, data))


async def safe(call):
    try:
        await call
    except (ConnectionError, OSError):
        pass


async def read_frame(reader):
    b1, b2 = await reader.readexactly(2)
    n = b2 & 0x7F
    if n == 126:
        n = struct.unpack(">H", await reader.readexactly(2))[0]
    elif n == 127:
        n = struct.unpack(">Q", await reader.readexactly(8))[0]
    mask = await reader.readexactly(4) if b2 & 0x80 else None
    data = bytearray(await reader.readexactly(n))
    if mask:
        for i in range(n):
            data[i] ^= mask[i % 4]
    return b1 & 0x80, b1 & 0x0F, bytes(data)


async def serve_file(writer, root, path):
    name = os.path.normpath(path.split("?")[0]).lstrip("/")
    full = os.path.join(root, name) if root and name and not name.startswith("..") else None
    if full and os.path.isfile(full):
        body = open(full, "rb").read()
        writer.write(b"HTTP/1.1 200 OK\r\nContent-Length: %d\r\nConnection: close\r\n\r\n" % len(body) + body)
    else:
        writer.write(b"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
    await writer.drain()
    writer.close()


async def handle(relay, www, reader, writer):
    try:
        request = (await reader.readuntil(b"\r\n\r\n")).decode("latin-1").split("\r\n")
        path = request[0].split(" ")[1]
        headers = {k.strip().lower(): v.strip() for k, v in (line.split(":", 1) for line in request[1:] if ":" in line)}
        role = path.strip("/").split("/")[-1]
        if headers.get("upgrade", "").lower() != "websocket":
            return await serve_file(writer, www, path)
        if role not in ("customer", "operator", "laboratory") or (role == "operator" and not headers.get("authorization", "").startswith("Bearer ") or headers.get("authorization", "") == "Bearer "):
            writer.write(b"HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n")
            return await writer.drain()
        accept = base64.b64encode(hashlib.sha1((headers["sec-websocket-key"] + GUID).encode()).digest()).decode()
        writer.write(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: %s\r\n\r\n" % accept).encode())
        await writer.drain()
    except (asyncio.IncompleteReadError, asyncio.LimitOverrunError, IndexError, KeyError, ConnectionError, ssl.SSLError):
        writer.close()
        return
    peer = Peer(reader, writer, role, headers)
    if role == "operator":
        relay.operators.add(peer)
        await peer.send("ready")
        await peer.send("clients", Clients=relay.client_list())
    else:
        old = relay.customers.get(peer.code)
        relay.customers[peer.code] = peer
        if old is not None:
            old.writer.close()
        await peer.send("registered", Code=peer.code)
        await relay.broadcast_clients()
    parts, opcode = [], 0
    try:
        while True:
            fin, op, data = await read_frame(reader)
            if op == 8:
                break
            if op == 9:
                await peer.send_frame(10, data)
                continue
            if op in (1, 2):
                opcode, parts = op, [data]
            elif op == 0:
                parts.append(data)
            if not fin or op not in (0, 1, 2):
                continue
            payload = b"".join(parts)
            if opcode == 1:
                await relay.on_message(peer, json.loads(payload))
            else:
                await relay.on_binary(peer, payload)
    except (asyncio.IncompleteReadError, ConnectionError, ssl.SSLError, ValueError):
        pass
    finally:
        relay.operators.discard(peer)
        if relay.customers.get(peer.code) is peer:
            del relay.customers[peer.code]
        if peer.session is not None:
            await relay.end(peer.session, "L'altra parte si è disconnessa.", skip=peer)
        await relay.broadcast_clients()
        writer.close()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--www")
    args = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    relay = Relay()
    loop = asyncio.new_event_loop()
    server = loop.run_until_complete(asyncio.start_server(lambda r, w: handle(relay, args.www, r, w), args.host, args.port, ssl=context, limit=1 << 24))
    print("relay listening on %s:%d" % (args.host, args.port), flush=True)
    loop.run_until_complete(server.serve_forever())


if __name__ == "__main__":
    main()
