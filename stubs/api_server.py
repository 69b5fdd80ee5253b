#!/usr/bin/env python3
# Stand-in for the program's web API (the real service can't be had here): a small working
# server for this machine that ApiClient (src/Communication/ApiClient.cs) talks to.
# Python 3, standard library only; all state is in memory and lost on exit. As a billing
# stand-in it answers unpaid: a user's product list (loadProducts) stays empty.
#
#   python3 stubs/api_server.py --port N      (binds 127.0.0.1)
#
# JSON actions: POST /<action>, form-encoded fields, plus clientId and sessionKey for every
# action except signUp and findUser. Reply (always HTTP 200):
#   {"actionResponse": {"clientId", "errorCode", "data", "message", "sessionKey"}}
# errorCode: 0 ok, 1 not signed in, 2 e-mail already in use, 3 wrong e-mail or password,
#            4 not found, 5 bad request.
# Raw actions: POST /uploadFile?fileName=&clientId=&sessionKey= (body = file bytes, JSON reply,
# data = download URL), GET /files/<token>/<fileName>, GET /sksGet?cyvanixId=&clientId=&sessionKey=
# (the armored key, empty when none), POST /loadKeys (form serverId, clientId, sessionKey; a zip
# with client.ovpn and the static key; serverId omitted = a new server). Raw failures are HTTP 4xx.
#
# One VPN server runs from the start; loadKeys restarts the one asked for (or starts a new one) with
# real OpenVPN: a fresh static key and a server-side openvpn on a free UDP port of
# 127.0.0.1 with --dev null, started from a copy of the binary under another name (the client
# kills every process named "openvpn"). The server stops what it started when it exits.
#
# The chat server is Debian's prosody, started at start in the foreground from a config and a
# self-signed certificate (openssl) written in the working folder: host xmpp.messaging.example
# with the MUC component conference.xmpp.messaging.example, clients only by direct TLS on
# 127.0.0.1:5223, no other ports, plain-text accounts, no in-band registration. findUser
# registers the XMPP account <cyvanixId>@xmpp.messaging.example (or sets its password) with
# prosodyctl before it replies; the password is the lower-case hex MD5 of the new session key,
# as the client computes it. Without prosody (or openssl) the API serves all the same.

import argparse
import datetime
import hashlib
import io
import ipaddress
import json
import os
import random
import secrets
import shutil
import signal
import socket
import subprocess
import sys
import tempfile
import threading
import time
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

NOT_SIGNED_IN, EMAIL_IN_USE, BAD_CREDENTIALS, NOT_FOUND, BAD_REQUEST = 1, 2, 3, 4, 5

XMPP_HOST = "xmpp.messaging.example"
MUC_HOST = "conference." + XMPP_HOST
XMPP_PORT = 5223


class ApiError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


class State:
    def __init__(self, workdir):
        self.lock = threading.RLock()
        self.workdir = workdir
        self.users = {}          # cyvanixId -> user dict
        self.by_email = {}       # lower-case e-mail -> cyvanixId
        self.sessions = {}       # sessionKey -> cyvanixId
        self.keys = {}           # cyvanixId -> armored public key
        self.files = {}          # token -> (fileName, bytes)
        self.vpn = {}            # srvId -> {"port", "proc"}
        self.next_client = 1001
        self.openvpn_copy = None
        self.prosody = None      # the chat server's process
        self.prosody_config = None
        self.prosodyctl = None

    # --- accounts ---------------------------------------------------------------------------

    def sign_up(self, first, last, email, password):
        if not email.strip() or not password:
            raise ApiError(BAD_REQUEST, "E-mail and password are required.")
        with self.lock:
            if email.strip().lower() in self.by_email:
                raise ApiError(EMAIL_IN_USE, "The e-mail is already in use.")
            cid = str(random.randint(10000000, 99999999))
            while cid in self.users:
                cid = str(random.randint(10000000, 99999999))
            now = _now()
            client_id = str(self.next_client)
            self.next_client += 1
            self.users[cid] = {
                "cyvanixId": cid, "clientId": client_id, "firstName": first, "lastName": last,
                "email": email.strip(), "password": password, "facebookId": None,
                "number": len(self.users) + 1,
                "dateCreated": now, "lastLogin": "",
                "products": [],  # what the user has bought: nothing can be bought here
            }
            self.by_email[email.strip().lower()] = cid
            return cid

    def find_user(self, email, password):
        with self.lock:
            cid = self.by_email.get(email.strip().lower())
            if cid is None or self.users[cid]["password"] != password:
                raise ApiError(BAD_CREDENTIALS, "Wrong e-mail or password.")
            session_key = secrets.token_hex(16)
            self.sessions[session_key] = cid
            self.users[cid]["lastLogin"] = _now()
            self.chat_account(cid, session_key)
            return self.users[cid]["clientId"], session_key

    def user_of(self, fields):
        with self.lock:
            cid = self.sessions.get(fields.get("sessionKey", ""))
            if cid is None or self.users[cid]["clientId"] != fields.get("clientId"):
                raise ApiError(NOT_SIGNED_IN, "Not signed in: unknown clientId or sessionKey.")
            return self.users[cid]

    # --- VPN servers --------------------------------------------------------------------------

    def openvpn_binary(self):
        # A copy, not a link: the process must not be named "openvpn".
        if self.openvpn_copy is None:
            found = shutil.which("openvpn", path=os.environ.get("PATH", "") + ":/usr/sbin:/sbin")
            if found is None:
                raise ApiError(NOT_FOUND, "openvpn is not installed on this machine.")
            self.openvpn_copy = os.path.join(self.workdir, "stand-in-vpn-server")
            shutil.copy2(found, self.openvpn_copy)
        return self.openvpn_copy

    def load_keys(self, server_id):
        server_id = (server_id or "").strip() or None
        with self.lock:
            if server_id is not None and server_id not in self.vpn:
                raise ApiError(NOT_FOUND, "No VPN server has this id.")
            if server_id is None:
                server_id = str(len(self.vpn) + 1)
                while server_id in self.vpn:
                    server_id = str(int(server_id) + 1)
                port = _free_udp_port()
            else:
                # A known server is restarted on its port with a fresh key.
                port = self.vpn[server_id]["port"]
                _stop(self.vpn.pop(server_id)["proc"])
            binary = self.openvpn_binary()
            sdir = os.path.join(self.workdir, "vpn-" + server_id)
            os.makedirs(sdir, exist_ok=True)
            key_name = "static.key"
            key_path = os.path.join(sdir, key_name)
            if os.path.exists(key_path):
                os.remove(key_path)
            subprocess.run([binary, "--genkey", "secret", key_path], check=True,
                           stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
            log = open(os.path.join(sdir, "server.log"), "ab")
            proc = subprocess.Popen(
                [binary, "--dev", "null", "--proto", "udp", "--local", "127.0.0.1",
                 "--lport", str(port), "--secret", key_path, "--cipher", "AES-256-CBC",
                 "--ping", "1"],
                stdout=log, stderr=subprocess.STDOUT, stdin=subprocess.DEVNULL)
            log.close()
            try:
                proc.wait(0.5)
                raise ApiError(BAD_REQUEST, "The VPN server did not start; see %s." % log.name)
            except subprocess.TimeoutExpired:
                pass
            self.vpn[server_id] = {"port": port, "proc": proc}
            config = ("dev null\nproto udp\nremote 127.0.0.1 %d\nnobind\nsecret %s\n"
                      "cipher AES-256-CBC\nping 1\n" % (port, key_name))
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
                z.writestr("client.ovpn", config)
                with open(key_path, "rb") as f:
                    z.writestr(key_name, f.read())
            return buf.getvalue()

    def vpn_list(self):
        with self.lock:
            return [{"srvId": sid, "identifier": int(sid), "country": "Local",
                     "hostname": "localhost:%d" % v["port"], "serverIp": "127.0.0.1"}
                    for sid, v in sorted(self.vpn.items(), key=lambda i: int(i[0]))
                    if v["proc"].poll() is None]

    # --- chat server -------------------------------------------------------------------------

    def start_chat(self):
        prosody = shutil.which("prosody")
        openssl = shutil.which("openssl")
        self.prosodyctl = shutil.which("prosodyctl")
        if prosody is None or openssl is None or self.prosodyctl is None:
            raise ApiError(NOT_FOUND, "prosody or openssl is not installed on this machine.")
        with socket.socket() as s:  # prosody only logs a port it cannot open, so look first
            s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
            try:
                s.bind(("127.0.0.1", XMPP_PORT))
            except OSError as e:
                raise ApiError(BAD_REQUEST, "port %d is in use: %s" % (XMPP_PORT, e))
        cdir = os.path.join(self.workdir, "chat")
        certs = os.path.join(cdir, "certs")
        os.makedirs(os.path.join(cdir, "data"))
        os.makedirs(certs)
        key = os.path.join(certs, XMPP_HOST + ".key")
        cert = os.path.join(certs, XMPP_HOST + ".crt")
        subprocess.run([openssl, "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=" + XMPP_HOST,
                        "-addext", "subjectAltName=DNS:%s,DNS:%s" % (XMPP_HOST, MUC_HOST),
                        "-keyout", key, "-out", cert],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        tls = '{ key = "%s"; certificate = "%s" }' % (key, cert)
        log_path = os.path.join(cdir, "prosody.log")
        config = "\n".join([
            "run_as_root = true",
            'pidfile = "%s"' % os.path.join(cdir, "prosody.pid"),
            'data_path = "%s"' % os.path.join(cdir, "data"),
            'log = { info = "%s" }' % log_path,
            'certificates = "%s"' % certs,
            'modules_enabled = { "roster", "saslauth", "tls", "disco", "presence", "offline",'
            ' "posix" }',
            'authentication = "internal_plain"',
            "allow_registration = false",
            'interfaces = { "127.0.0.1" }',
            "c2s_ports = { }",
            "s2s_ports = { }",
            "component_ports = { }",
            "http_ports = { }",
            "https_ports = { }",
            "legacy_ssl_ports = { %d }" % XMPP_PORT,
            'legacy_ssl_interfaces = { "127.0.0.1" }',
            "legacy_ssl_ssl = " + tls,
            "ssl = " + tls,
            'VirtualHost "%s"' % XMPP_HOST,
            'Component "%s" "muc"' % MUC_HOST,
            # Groups stay and open at once, and joining replays no history, so a group is
            # rejoined after a new login and no message reaches an invitee before its roster
            # lists the room.
            "muc_room_default_persistent = true",
            "muc_room_locking = false",
            "muc_room_default_history_length = 0",
            ""])
        self.prosody_config = os.path.join(cdir, "prosody.cfg.lua")
        with open(self.prosody_config, "w") as f:
            f.write(config)
        log = open(log_path, "ab")
        self.prosody = subprocess.Popen([prosody, "--config", self.prosody_config, "-F"],
                                        stdout=log, stderr=subprocess.STDOUT,
                                        stdin=subprocess.DEVNULL)
        log.close()
        deadline = time.monotonic() + 5
        while True:
            if self.prosody.poll() is not None:
                raise ApiError(BAD_REQUEST, "prosody did not start; see %s." % log_path)
            try:
                socket.create_connection(("127.0.0.1", XMPP_PORT), 0.2).close()
                return
            except OSError:
                pass
            if time.monotonic() > deadline:
                _stop(self.prosody)
                raise ApiError(BAD_REQUEST, "prosody does not listen on %d; see %s."
                               % (XMPP_PORT, log_path))
            time.sleep(0.1)

    def chat_account(self, cid, session_key):
        # prosodyctl register creates the account or, if it exists, sets its password.
        if self.prosody is None or self.prosody.poll() is not None:
            return
        password = hashlib.md5(session_key.encode("utf-8")).hexdigest()
        try:
            done = subprocess.run([self.prosodyctl, "--config", self.prosody_config, "register",
                                   cid, XMPP_HOST, password],
                                  stdout=subprocess.PIPE, stderr=subprocess.STDOUT, timeout=20)
            if done.returncode != 0:
                print("No chat account for %s: %s" % (cid, done.stdout.decode(errors="replace")),
                      flush=True)
        except (OSError, subprocess.SubprocessError) as e:
            print("No chat account for %s: %s" % (cid, e), flush=True)

    def stop_all(self):
        with self.lock:
            for v in self.vpn.values():
                _stop(v["proc"])
            self.vpn.clear()
            if self.prosody is not None:
                _stop(self.prosody)
                self.prosody = None


def _now():
    return datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S")


def _free_udp_port():
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def _stop(proc):
    if proc.poll() is None:
        proc.terminate()
        try:
            proc.wait(5)
        except subprocess.TimeoutExpired:
            proc.kill()
            proc.wait()


def _need(fields, name):
    value = fields.get(name)
    if value is None or not value.strip():
        raise ApiError(BAD_REQUEST, "The field %s is required." % name)
    return value.strip()


# --- JSON actions: (state, handler, fields, user) -> data ----------------------------------------

def a_load_cyvanix_id(state, h, f, u):
    return u["cyvanixId"]


def a_get_client_name(state, h, f, u):
    other = state.users.get(_need(f, "cyvanixId"))
    if other is None:
        raise ApiError(NOT_FOUND, "No user has this ID.")
    return {"firstName": other["firstName"], "lastName": other["lastName"]}


def a_find_client_by_facebook_id(state, h, f, u):
    fb = _need(f, "facebookId")
    with state.lock:
        for other in state.users.values():
            if other["facebookId"] == fb:
                return {"clientId": other["clientId"], "email": other["email"],
                        "cyvanixId": other["cyvanixId"]}
    raise ApiError(NOT_FOUND, "No user has linked this Facebook account.")


def a_load_fb_account(state, h, f, u):
    return u["facebookId"]


def a_save_fb_account(state, h, f, u):
    fb = _need(f, "facebookId")
    with state.lock:
        for other in state.users.values():
            if other["facebookId"] == fb and other is not u:
                raise ApiError(BAD_REQUEST, "This Facebook account is linked to another user.")
        u["facebookId"] = fb
    return None


def a_is_exist_cyvanix_id(state, h, f, u):
    if _need(f, "cyvanixId") not in state.users:
        raise ApiError(NOT_FOUND, "No user has this ID.")
    return None


def a_vpn_list(state, h, f, u):
    return state.vpn_list()


def a_define_ip(state, h, f, u):
    ip = h.client_address[0]
    local = ipaddress.ip_address(ip).is_loopback
    return {"statusCode": "OK", "statusMessage": "", "ipAddress": ip,
            "countryCode": "LOCAL" if local else "N/A",
            "countryName": "Local (loopback)" if local else "N/A"}


def a_load_client_details(state, h, f, u):
    return {"id": u["number"], "userId": u["clientId"], "firstName": u["firstName"],
            "lastName": u["lastName"], "email": u["email"], "dateCreated": u["dateCreated"],
            "lastLogin": u["lastLogin"], "status": "Active", "credit": 0.0,
            "currencyCode": "USD", "result": "success"}


def a_load_products(state, h, f, u):
    return u["products"]


def a_update_password(state, h, f, u):
    new = f.get("newPassword") or ""
    if not new.strip():
        raise ApiError(BAD_REQUEST, "The new password must not be blank.")
    u["password"] = new
    return None


def a_sks_save(state, h, f, u):
    key = f.get("keyText") or ""
    if "BEGIN PGP PUBLIC KEY BLOCK" not in key:
        raise ApiError(BAD_REQUEST, "keyText must be an armored public key.")
    with state.lock:
        state.keys[u["cyvanixId"]] = key
    return None


ACTIONS = {
    "loadCyvanixId": a_load_cyvanix_id,
    "getClientNameByCyvanixId": a_get_client_name,
    "findClientByFacebookId": a_find_client_by_facebook_id,
    "loadFbAccount": a_load_fb_account,
    "saveFbAccount": a_save_fb_account,
    "isExistCyvanixId": a_is_exist_cyvanix_id,
    "vpnList": a_vpn_list,
    "defineIp": a_define_ip,
    "loadClientDetails": a_load_client_details,
    "loadProducts": a_load_products,
    "updatePassword": a_update_password,
    "sksSave": a_sks_save,
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    def _send(self, status, body, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _reply(self, error=0, message=None, data=None, client_id=None, session_key=None):
        body = {"actionResponse": {"clientId": client_id, "errorCode": error, "data": data,
                                   "message": message, "sessionKey": session_key}}
        self._send(200, json.dumps(body).encode("utf-8"), "application/json; charset=utf-8")

    def _body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def _fields(self, text):
        return {k: v[0] for k, v in parse_qs(text, keep_blank_values=True).items()}

    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.split("/")
        query = self._fields(url.query)
        try:
            if len(parts) == 4 and parts[1] == "files":
                with self.state.lock:
                    entry = self.state.files.get(parts[2])
                if entry is None or entry[0] != unquote(parts[3]):
                    return self._send(404, b"No such file.", "text/plain")
                return self._send(200, entry[1], "application/octet-stream")
            if url.path == "/sksGet":
                user = self.state.user_of(query)
                cid = query.get("cyvanixId") or user["cyvanixId"]
                with self.state.lock:
                    key = self.state.keys.get(cid, "")
                return self._send(200, key.encode("utf-8"), "text/plain; charset=utf-8")
            self._send(404, b"Unknown action.", "text/plain")
        except ApiError as e:
            self._send(403 if e.code == NOT_SIGNED_IN else 400, str(e).encode("utf-8"), "text/plain")

    def do_POST(self):
        url = urlsplit(self.path)
        action = url.path.strip("/")
        body = self._body()
        try:
            if action == "uploadFile":
                fields = self._fields(url.query)
                self.state.user_of(fields)
                name = _need(fields, "fileName")
                token = secrets.token_hex(12)
                with self.state.lock:
                    self.state.files[token] = (name, body)
                host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port
                # Only characters that would break the URL are escaped, so it ends with the name.
                safe = "".join("%%%02X" % ord(c) if c in "%#?/\\" else c for c in name)
                return self._reply(data="http://%s/files/%s/%s" % (host, token, safe))
            fields = self._fields(body.decode("utf-8"))
            if action == "loadKeys":
                self.state.user_of(fields)
                return self._send(200, self.state.load_keys(fields.get("serverId")), "application/zip")
            if action == "signUp":
                self.state.sign_up(fields.get("firstName", ""), fields.get("lastName", ""),
                                   fields.get("email", ""), fields.get("password", ""))
                return self._reply()
            if action == "findUser":
                client_id, session_key = self.state.find_user(fields.get("email", ""),
                                                              fields.get("password", ""))
                return self._reply(client_id=client_id, session_key=session_key)
            if action not in ACTIONS:
                return self._send(404, b"Unknown action.", "text/plain")
            user = self.state.user_of(fields)
            self._reply(data=ACTIONS[action](self.state, self, fields, user))
        except ApiError as e:
            if action == "loadKeys":
                return self._send(403 if e.code == NOT_SIGNED_IN else 400, str(e).encode("utf-8"), "text/plain")
            self._reply(error=e.code, message=str(e))
        except Exception as e:
            self._send(500, ("Server error: %s" % e).encode("utf-8"), "text/plain")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the program's web API.")
    parser.add_argument("--port", type=int, required=True)
    args = parser.parse_args()

    workdir = tempfile.mkdtemp(prefix="api-stand-in-")
    state = State(workdir)
    Handler.state = state
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    try:
        state.load_keys(None)  # one VPN server runs from the start, so vpnList lists it
    except (ApiError, OSError, subprocess.SubprocessError) as e:
        print("No VPN server: %s" % e, flush=True)
    try:
        state.start_chat()
    except (ApiError, OSError, subprocess.SubprocessError) as e:
        print("No chat server: %s" % e, flush=True)

    def on_signal(signum, frame):
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)
    print("API stand-in listening on http://127.0.0.1:%d/" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        state.stop_all()
        shutil.rmtree(workdir, ignore_errors=True)


if __name__ == "__main__":
    main()
