# Stand-in for ZalreBex Companion's device backend (the real one is a Python server that drives
# iPhones through a library not available here), written from the C# callers in src/ alone.
# It speaks the same newline-delimited JSON on stdin/stdout and keeps real state: the pairing PIN
# and its lockout, phone-app sessions over TCP, the iPhones listed in the file named by
# ZALREBEX_STUB_DEVICES (trust, Developer Mode, disk image, Wi-Fi sync change as commands say) and
# Remote Device pairings. Every answer is computed from that state and from this machine's own
# network interfaces. Standard library only.
import importlib.metadata
import ipaddress
import itertools
import json
import math
import os
import platform
import plistlib
import secrets
import shutil
import socket
import subprocess
import sys
import threading
import time
import traceback
import uuid
from contextlib import nullcontext

VERSION = "stand-in"
DEFAULT_PORT = 47843
LOCKOUT_AFTER = 5  # wrong PINs in a row before every attempt is refused for a while
LOCKOUT_SECONDS = 60
TAILNET = [ipaddress.ip_network("100.64.0.0/10"), ipaddress.ip_network("fd7a:115c:a1e0::/48")]
VPN_INTERFACES = ("tailscale", "wg", "tun", "utun", "ppp", "zt")
# What an iPhone in the devices file is when its entry does not say.
DEVICE_DEFAULTS = {"trusted": False, "developerMode": False, "ddiMounted": False, "wifiSync": False,
                   "connection": "usb", "connected": True, "trustAnswer": "accept",
                   "developerModeAnswer": "enable", "remotePort": 62078}
THREADED = {"prepare", "remote-test", "troubleshoot-check", "troubleshoot-fix", "troubleshoot-host-fix"}
NOT_CONNECTED = "The iPhone is not connected."
NOT_PAIRED = "No iPhone is paired for Remote Device."


def log(message):
    print(message, file=sys.stderr, flush=True)


def new_pin(old=None):
    while (pin := f"{secrets.randbelow(10 ** 6):06d}") == old:
        pass
    return pin


def kind(address):
    """lan, tailnet or other for an address a phone could reach; None for loopback and link-local."""
    try:
        ip = ipaddress.ip_address((address or "").split("%")[0])
    except ValueError:
        return None
    if any(ip.version == net.version and ip in net for net in TAILNET):
        return "tailnet"
    if ip.is_loopback or ip.is_link_local or ip.is_unspecified or ip.is_multicast:
        return None
    return "lan" if ip.is_private else "other"


def major(version):
    try:
        return int(str(version).split(".")[0])
    except ValueError:
        return None


def run_ip(*args):
    try:
        return json.loads(subprocess.run(["ip", "-j", *args], capture_output=True, text=True, timeout=5).stdout or "[]")
    except (OSError, ValueError, subprocess.SubprocessError):
        return None


def network():
    """This machine's addresses, and the VPN networks that have no route through their interface."""
    links = run_ip("addr")
    if links is None:  # no iproute2 (Windows): what the host name resolves to, and no route table
        try:
            infos = socket.getaddrinfo(socket.gethostname(), None)
        except OSError:
            infos = []
        found = [("", info[4][0], 32 if info[0] == socket.AF_INET else 128) for info in infos]
    else:
        found = [(link["ifname"], a["local"], a.get("prefixlen", 32)) for link in links
                 if "UP" in link.get("flags", []) for a in link.get("addr_info", []) if "local" in a]
    # A tailnet address a test gives, as if Tailscale were connected on this machine.
    if os.environ.get("ZALREBEX_STUB_TAILNET"):
        found.append(("tailscale-stand-in", os.environ["ZALREBEX_STUB_TAILNET"], 32))
    addresses, vpn = [], []
    for name, address, prefix in found:
        k = kind(address)
        if k is None or any(a["address"] == address for a in addresses):
            continue
        addresses.append({"address": address, "kind": k})
        if k == "tailnet" or name.lower().startswith(VPN_INTERFACES):
            ip = ipaddress.ip_address(address)
            net = next((n for n in TAILNET if n.version == ip.version and ip in n), None) \
                or ipaddress.ip_network(f"{address}/{prefix}", strict=False)
            if (name, net) not in vpn:
                vpn.append((name, net))
    via = {}  # interface -> networks routed through it; None stands for a default route
    for route in (run_ip("route", "show", "table", "all") or []) + (run_ip("-6", "route", "show", "table", "all") or []):
        if route.get("type", "unicast") == "unicast" and route.get("dev"):
            dst = route.get("dst", "default")
            via.setdefault(route["dev"], []).append(None if dst == "default" else ipaddress.ip_network(dst, strict=False))
    problems = [{"network": str(net), "interface": name} for name, net in vpn
                if not any(r is None or (r.version == net.version and r.overlaps(net)) for r in via.get(name, []))]
    return {"addresses": addresses, "has_vpn": bool(vpn),
            "vpn_routes_installed": any(via.get(name) for name, _ in vpn), "vpn_route_problems": problems}


def runtime_state(folder):
    """The packages the backend's lock pins that this interpreter lacks."""
    try:
        with open(os.path.join(folder, "requirements-windows.lock"), encoding="utf-8") as lock:
            lines = lock.read().splitlines()
    except OSError:
        lines = []
    pinned, missing = 0, []
    for line in (line.strip() for line in lines):
        if line.startswith(("#", "--")) or "==" not in line:
            continue
        name, version = line.split("==", 1)
        name, version, pinned = name.strip(), version.split(";")[0].split()[0].rstrip("\\"), pinned + 1
        try:
            if importlib.metadata.version(name) == version:
                continue
        except importlib.metadata.PackageNotFoundError:
            pass
        missing.append(f"{name}=={version}")
    return {"python": platform.python_version(), "pinned": pinned, "missing": missing}


def default_route():
    """Whether the kernel's IPv4 routing table has a default route (destination 0.0.0.0)."""
    try:
        with open("/proc/net/route") as table:
            return any(line.split()[1] == "00000000" for line in list(table)[1:])
    except OSError:
        return False


def probe(host, port, timeout=3):
    """None when a TCP connection to host:port opens, else why not."""
    try:
        socket.create_connection((host, port), timeout=timeout).close()
        return None
    except OSError as error:
        return str(error) or type(error).__name__


def send(conn, message):
    try:
        conn.sendall((json.dumps(message) + "\n").encode())
    except OSError:
        pass


def result(check, status, fix=None, reason=None, **data):
    if reason:
        data["reason"] = reason
    return {"id": check, "status": status, "data": data, **({"fix": fix} if fix else {})}


class Backend:
    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.RLock()
        self.out = threading.Lock()
        self.pin = new_pin()
        self.prevent_sleep = False
        self.pin_failures, self.lockout_until = 0, 0.0
        self.sessions = {}  # id -> session
        self.overrides = {}  # identifier -> {key: (the file's value then, the value a command set)}
        self.remote_enabled = False
        self.pairings = {}  # udid -> {name, osVersion, host, port, key}
        self.port, self.listener = 0, None
        self.service_name = socket.gethostname().split(".")[0]
        self.net = network()
        self.runtime = runtime_state(folder)
        self.last_status = None

    # ---- frames ---------------------------------------------------------------------------
    def emit(self, frame):
        with self.out:
            sys.stdout.write(json.dumps(frame, separators=(",", ":")) + "\n")
            sys.stdout.flush()

    def publish(self):
        """Writes a status frame when anything in it differs from the last one written."""
        with self.lock:
            frame = self.status()
            text = json.dumps(frame, sort_keys=True)
            if text != self.last_status:
                self.last_status = text
                self.emit(frame)

    def status(self):
        net = self.net
        return {"type": "status", "pin": self.pin, "port": self.port, "version": VERSION,
                "service_name": self.service_name, "prevent_sleep": self.prevent_sleep,
                # The stand-in advertises nothing over Bonjour, so discovery never fails.
                "discovery_error": None, "pin_failures": self.pin_failures,
                "pin_lockout_seconds": max(0, math.ceil(self.lockout_until - time.monotonic())),
                "addresses": net["addresses"], "sessions": [self.session_view(s) for s in self.sessions.values()],
                "remote_enabled": self.remote_enabled, "remote_ready": self.remote_ready(self.remote_checks()),
                "remote_address": self.vpn_address(), "remote_devices": len(self.pairings),
                "has_vpn": net["has_vpn"], "vpn_routes_installed": net["vpn_routes_installed"],
                "vpn_route_problems": net["vpn_route_problems"]}

    @staticmethod
    def session_view(s):
        view = {"id": s["id"], "name": s["name"], "state": s["state"], "online": s["conn"] is not None,
                "restarts": s["restarts"], "transport": s["transport"]}
        # Coordinates only while simulating: the popup shows them whenever they are present.
        if s["state"] == "simulating":
            view["latitude"], view["longitude"] = s["location"]
        view.update({key: s[key] for key in ("error", "udid") if s[key]})
        return view

    def vpn_address(self):
        """This computer's address for a phone on the VPN (a tailnet one first), with the port."""
        for wanted in ("tailnet", "other"):
            for a in (a["address"] for a in self.net["addresses"] if a["kind"] == wanted and self.port):
                return f"[{a}]:{self.port}" if ":" in a else f"{a}:{self.port}"
        return None

    # ---- iPhones --------------------------------------------------------------------------
    def devices(self):
        """The iPhones in ZALREBEX_STUB_DEVICES, read afresh, with what commands changed since."""
        if not os.environ.get("ZALREBEX_STUB_DEVICES"):
            return []
        with open(os.environ["ZALREBEX_STUB_DEVICES"], encoding="utf-8") as file:
            entries = json.load(file)
        found = []
        for raw in entries.get("devices", []) if isinstance(entries, dict) else entries:
            if not isinstance(raw, dict) or not raw.get("identifier"):
                continue
            d = {**DEVICE_DEFAULTS, **raw, "_raw": raw}
            changes = self.overrides.setdefault(raw["identifier"], {})
            for key, (was, value) in list(changes.items()):
                # Editing the same field in the file after the command wins over the command.
                if raw.get(key, DEVICE_DEFAULTS.get(key)) == was:
                    d[key] = value
                else:
                    del changes[key]
            d["name"], d["osMajor"] = d.get("name") or "iPhone", major(d.get("osVersion"))
            d["needsDeveloperMode"] = (d["osMajor"] or 0) >= 16
            # Over Wi-Fi an iPhone only shows up once Wi-Fi sync is on.
            d["visible"] = bool(d["connected"]) and (d["connection"] != "wifi" or bool(d["wifiSync"]))
            found.append(d)
        return found

    def change(self, d, key, value):
        self.overrides.setdefault(d["identifier"], {})[key] = (d["_raw"].get(key, DEVICE_DEFAULTS.get(key)), value)
        d[key] = value

    def find(self, identifier):
        """The visible iPhone with this identifier (with none given, the first visible one)."""
        return next((d for d in self.devices() if d["visible"] and identifier in (None, d["identifier"])), None)

    @staticmethod
    def fields(d):
        return {"identifier": d["identifier"], "name": d["name"], "osVersion": d.get("osVersion"),
                "osMajor": d["osMajor"], "isTrusted": bool(d["trusted"]),
                "developerMode": d["developerMode"] if d["trusted"] and d["needsDeveloperMode"] else None}

    def settle_trust(self, d):
        """The owner's answer to a Trust prompt already on the phone (the file's trustAnswer)."""
        if not d["trusted"] and d.get("prompted") and d["trustAnswer"] in ("accept", "deny"):
            self.change(d, "trusted" if d["trustAnswer"] == "accept" else "denied", True)
            self.change(d, "prompted", False)

    def prompt_trust(self, d):
        self.change(d, "denied", False)
        self.change(d, "prompted", True)

    @staticmethod
    def trust_state(d):
        return "trusted" if d["trusted"] else "denied" if d.get("denied") else "pairing" if d.get("prompted") else "connected"

    @staticmethod
    def not_ready(d):
        """Why the location service cannot run on this iPhone, or None."""
        if d is None or not d["visible"]:
            return "not_connected", NOT_CONNECTED
        if not d["trusted"]:
            return "not_trusted", "The iPhone does not trust this computer."
        if d["needsDeveloperMode"] and not d["developerMode"]:
            return "developer_mode_off", "Developer Mode is off on the iPhone."
        if not d["ddiMounted"]:
            return "ddi_not_mounted", "The developer disk image is not mounted on the iPhone."
        return None

    def scan(self, cmd):
        with self.lock:
            self.emit({"type": "reply", "action": "list", "devices": [self.fields(d) for d in self.devices() if d["visible"]]})

    def probe_or_pair(self, cmd):
        action = cmd["command"]
        with self.lock:
            d = self.find(cmd.get("identifier"))
            if d is None:
                return self.emit({"type": "reply", "action": action, "status": "disconnected", "identifier": cmd.get("identifier")})
            if action == "pair" and not d["trusted"]:
                # The phone shows its Trust prompt: an owner who denies answers at once, one who
                # accepts is seen trusted by the next probe.
                self.prompt_trust(d)
                if d["trustAnswer"] == "deny":
                    self.settle_trust(d)
            elif action == "probe":
                self.settle_trust(d)
            self.emit({"type": "reply", "action": action, "status": self.trust_state(d), **self.fields(d)})

    def prepare(self, cmd):
        identifier = cmd.get("identifier")

        def failed(message):
            self.emit({"type": "error", "action": "prepare", "identifier": identifier, "status": "failed", "message": message})
        with self.lock:
            d = self.find(identifier)
            problem = self.not_ready(d)
        if problem and problem[0] != "ddi_not_mounted":
            return failed(problem[1])
        time.sleep(float(d.get("prepareSeconds", 0)))  # the disk image's download and mount
        with self.lock:
            d = self.find(identifier)
            if d is None or d.get("ddiError"):
                return failed(d["ddiError"] if d else NOT_CONNECTED)
            self.change(d, "ddiMounted", True)
            self.emit({"type": "reply", "action": "prepare", "identifier": identifier, "status": "ready"})

    # ---- phone-app sessions ---------------------------------------------------------------
    def listen(self, port):
        try:
            server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
            server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
            server.bind(("0.0.0.0", port))
            server.listen()
        except OSError as error:
            self.port = 0
            return f"Could not listen on port {port}: {error}"
        self.listener, self.port = server, server.getsockname()[1]
        threading.Thread(target=self.accept, args=(server,), daemon=True).start()
        return None

    def close_listener(self):
        self.listener = None  # its accept loop sees this within a second and closes it
        for s in self.sessions.values():
            if s["conn"]:
                self.hang_up(s["conn"])

    @staticmethod
    def hang_up(conn):
        """Ends a phone's connection; its own thread then sees the end and cleans up."""
        try:
            conn.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass

    def accept(self, server):
        # Waking every second lets a listener retired by restart_server end: closing a socket does
        # not interrupt a blocked accept on Linux.
        server.settimeout(1)
        while self.listener is server:
            try:
                conn, peer = server.accept()
                threading.Thread(target=self.phone, args=(conn, peer[0]), daemon=True).start()
            except socket.timeout:
                pass
        server.close()

    def phone(self, conn, peer):
        session = None
        try:
            conn.settimeout(15)
            reader = conn.makefile("r", encoding="utf-8")
            hello = json.loads(reader.readline() or "{}")
            conn.settimeout(None)
            session = self.greet(conn, peer, hello if isinstance(hello, dict) else {})
            for line in reader if session else []:
                try:
                    message = json.loads(line)
                    if "location" in message:
                        self.locate(session, message["location"])
                    elif message.get("stop"):
                        self.stop({"id": session["id"]})
                    else:
                        raise ValueError
                except (ValueError, TypeError, AttributeError):
                    send(conn, {"error": "expected {\"location\": [latitude, longitude]} or {\"stop\": true}"})
        except (OSError, ValueError) as error:
            log(f"phone {peer}: {error}")
        finally:
            conn.close()
            with self.lock:
                if session and session["conn"] is conn:
                    session["conn"] = None
                    if session["state"] == "connected":
                        session["state"] = "reconnecting"
            self.publish()

    def greet(self, conn, peer, hello):
        with self.lock:
            left = math.ceil(self.lockout_until - time.monotonic())
            if left > 0:
                send(conn, {"rejected": "locked", "lockout_seconds": left})
                return None
            if str(hello.get("hello", "")).strip() != self.pin:
                self.pin_failures += 1
                if self.pin_failures >= LOCKOUT_AFTER:
                    self.lockout_until = time.monotonic() + LOCKOUT_SECONDS
                send(conn, {"rejected": "wrong_pin", "failures": self.pin_failures,
                            "lockout_seconds": max(0, math.ceil(self.lockout_until - time.monotonic()))})
                self.publish()
                return None
            self.pin_failures, self.lockout_until = 0, 0.0
            name = str(hello.get("name") or "iPhone")
            # A phone coming back takes up its session again: by the id it was given, or by name.
            s = self.sessions.get(str(hello.get("session"))) or next(
                (s for s in self.sessions.values() if s["conn"] is None and s["name"] == name), None)
            if s is None:
                s = {"id": uuid.uuid4().hex[:12], "name": name, "udid": None, "device": None, "state": "connected",
                     "restarts": 0, "transport": None, "location": None, "pending": None, "error": None, "conn": None}
                self.sessions[s["id"]] = s
            elif s["conn"] is not None:
                send(s["conn"], {"replaced": True})
                self.hang_up(s["conn"])
            s.update(name=name, conn=conn, peer=peer, udid=hello.get("udid") or s["udid"])
            if s["state"] == "reconnecting":
                s["state"] = "connected"
            s["transport"] = self.transport(s, self.device_of(s))
            self.learn_host(s)
            send(conn, {"welcome": s["id"], "state": s["state"], "transport": s["transport"], "location": s["location"]})
            self.publish()
            return s

    def device_of(self, s):
        try:
            devices = self.devices()
        except (OSError, ValueError):
            return None
        return next((d for d in devices if d["identifier"] in (s["udid"], s["device"])), None) \
            or next((d for d in devices if d["name"] == s["name"]), None)

    @staticmethod
    def transport(s, d):
        # An iPhone this backend drives goes by its cable or Wi-Fi; any other phone by the network
        # its connection came from.
        if d and d["visible"]:
            return d["connection"]
        return "vpn" if kind(s["peer"]) in ("tailnet", "other") else "lan"

    def learn_host(self, s):
        """A paired iPhone whose app connects over the VPN shows its VPN address that way."""
        if s["conn"] and kind(s["peer"]) in ("tailnet", "other"):
            for udid, p in self.pairings.items():
                if udid == s["udid"] or p["name"] == s["name"]:
                    p["host"] = s["peer"]

    def locate(self, s, location):
        lat, lon = float(location[0]), float(location[1])
        if not (-90 <= lat <= 90 and -180 <= lon <= 180):
            raise ValueError
        with self.lock:
            s["pending"] = (lat, lon)
            self.apply(s)
        self.publish()

    def apply(self, s, d=False):
        """Runs (or runs again) a session's requested location on its iPhone."""
        d = self.device_of(s) if d is False else d
        s["device"] = d["identifier"] if d else s["device"]
        # A phone whose iPhone this backend does not know simulates by itself.
        problem = self.not_ready(d) if d or s["device"] else None
        s["transport"] = self.transport(s, d)
        if problem:
            s.update(state="error", error=problem[1], location=None)
        else:
            s.update(state="simulating", error=None, location=s["pending"])
        if s["conn"]:
            send(s["conn"], {"error": problem[1], "state": "error"} if problem else {"simulating": list(s["location"])})

    def stop(self, cmd):
        with self.lock:
            s = self.sessions.get(cmd.get("id"))
            if s is None:
                return self.emit({"type": "error", "action": "stop", "message": f"no session {cmd.get('id')!r}"})
            if s["pending"] is not None:
                s.update(state="connected" if s["conn"] else "reconnecting", location=None, pending=None, error=None)
                if s["conn"]:
                    send(s["conn"], {"stopped": True})
        self.publish()

    def forget(self, cmd):
        with self.lock:
            s = self.sessions.pop(cmd.get("id"), None)
            if s is None:
                return self.emit({"type": "error", "action": "forget", "message": f"no session {cmd.get('id')!r}"})
            conn, s["conn"] = s["conn"], None
            if conn:
                send(conn, {"forgotten": True})
                self.hang_up(conn)
        self.publish()

    def rotate_pin(self, cmd):
        with self.lock:
            # A new PIN makes earlier guesses worthless, so the lockout ends with it.
            self.pin, self.pin_failures, self.lockout_until = new_pin(self.pin), 0, 0.0
        self.publish()

    def set_prevent_sleep(self, cmd):
        with self.lock:
            self.prevent_sleep = cmd.get("enabled") is True
        self.publish()

    def tick(self):
        """Counts the lockout down, and follows network changes and iPhones that come and go."""
        for count in itertools.count(1):
            time.sleep(1)
            if count % 5 == 0:
                net = network()
                with self.lock:
                    self.net = net
                    for s in self.sessions.values():
                        d = self.device_of(s)
                        ready = self.not_ready(d) is None
                        if s["pending"] and (d or s["device"]) and ready != (s["state"] == "simulating"):
                            s["restarts"] += ready  # the worker comes back by itself
                            self.apply(s, d)
            self.publish()

    # ---- Remote Device --------------------------------------------------------------------
    def remote_checks(self):
        tailnet = next((a["address"] for a in self.net["addresses"] if a["kind"] == "tailnet"), None)
        names = [p["name"] for p in self.pairings.values()]
        hosts = [p["host"] for p in self.pairings.values() if p["host"]]
        missing = self.runtime["missing"]

        def check(id, ok, title, fix, detail, optional=False):
            return {"id": id, "ok": ok, "optional": optional, "title": title, "fix": "" if ok else fix, "detail": detail if ok else ""}
        return [
            check("tailscale", tailnet is not None, "Tailscale on this computer",
                  "Install Tailscale on this computer and sign in to the iPhone's tailnet.", tailnet or "", True),
            check("runtime", not missing, "Device support", "Update Device Support (missing: " + ", ".join(missing) + ").",
                  "Python " + self.runtime["python"]),
            check("paired", bool(names), "iPhone paired for Remote Device",
                  "Connect the iPhone with a USB cable, unlock it and choose Pair.", ", ".join(names)),
            check("address", bool(names) and len(hosts) == len(names), "The iPhone's VPN address",
                  "Open the app on the iPhone over the VPN with this computer's VPN address.", ", ".join(hosts)),
        ]

    def remote_ready(self, checks):
        return all(c["ok"] for c in checks if not c["optional"]) and self.vpn_address() is not None

    def remote_status(self, cmd):
        with self.lock:
            checks = self.remote_checks()
            self.emit({"type": "remote", "enabled": self.remote_enabled, "ready": self.remote_ready(checks), "checks": checks,
                       "devices": [{"udid": u, "name": p["name"], "host": p["host"] or ""} for u, p in self.pairings.items()]})

    def remote_reply(self, action, ok, code, message=None):
        self.emit({"type": "remote", "action": action, "ok": ok, "code": code, **({"message": message} if message else {})})
        self.publish()

    def set_remote(self, enabled):
        with self.lock:
            done, self.remote_enabled = self.remote_enabled == enabled, enabled
        return True, "ALREADY_DONE" if done else "OK", None

    def pair_remote(self, udid=None):
        """Pairs the USB-connected iPhones for Remote Device: (ok, code, message)."""
        with self.lock:
            devices = [d for d in self.devices() if d["visible"] and udid in (None, d["identifier"])]
            if not devices:
                return False, "NO_DEVICE", "Connect the iPhone with a USB cable and unlock it."
            refused = []
            for d in devices:
                problem = self.not_ready(d)
                if d["connection"] != "usb":
                    refused.append(("USB_REQUIRED", f"{d['name']} must be connected with a USB cable."))
                elif problem and problem[0] in ("not_trusted", "developer_mode_off"):
                    refused.append((problem[0].upper(), problem[1]))
                elif (d["osMajor"] or 0) < 17:
                    refused.append(("IOS_TOO_OLD", f"{d['name']} needs iOS 17 or later for Remote Device."))
                else:
                    host = d.get("remoteHost") or self.pairings.get(d["identifier"], {}).get("host")
                    self.pairings[d["identifier"]] = {"name": d["name"], "osVersion": d.get("osVersion"), "host": host,
                                                      "port": int(d["remotePort"]), "key": secrets.token_hex(32)}
            for s in self.sessions.values():
                self.learn_host(s)
            return (False, *refused[0]) if len(refused) == len(devices) else (True, "OK", None)

    def remote_test(self, cmd):
        with self.lock:
            enabled, pairings = self.remote_enabled, list(self.pairings.values())
        if not enabled:
            return self.remote_reply("remote-test", False, "OFF", "Remote Device is turned off.")
        if not pairings:
            return self.remote_reply("remote-test", False, "NOT_PAIRED", NOT_PAIRED)
        failures = [f"{p['name']}: {error}" for p in pairings
                    if (error := probe(p["host"], p["port"]) if p["host"] else "address unknown")]
        self.remote_reply("remote-test", not failures, "UNREACHABLE" if failures else "OK", "; ".join(failures))

    def remote_export(self, cmd):
        with self.lock:
            p = self.pairings.get(cmd.get("identifier"))
        if p is None:
            return self.remote_reply("remote-export", False, "NOT_PAIRED", "That iPhone is not paired for Remote Device.")
        try:
            with open(cmd.get("path") or "", "wb") as file:
                plistlib.dump({"udid": cmd["identifier"], "name": p["name"], "host": p["host"] or "", "port": p["port"],
                               "pairing_key": p["key"], "companion": self.service_name,
                               "companion_address": self.vpn_address() or ""}, file)
        except OSError as error:
            return self.remote_reply("remote-export", False, "WRITE_FAILED", str(error))
        self.remote_reply("remote-export", True, "OK")

    def remote_forget(self, cmd):
        with self.lock:
            gone = self.pairings.pop(cmd.get("identifier"), None)
        self.remote_reply("remote-forget", gone is not None, "OK" if gone else "NOT_PAIRED",
                          None if gone else "That iPhone is not paired for Remote Device.")

    def rescan(self):
        """Looks the paired iPhones' VPN addresses up again, in the devices file and live sessions."""
        with self.lock:
            if not self.pairings:
                return False, "NOT_PAIRED", NOT_PAIRED
            try:
                listed = {d["identifier"]: d for d in self.devices()}
            except (OSError, ValueError):
                listed = {}
            for udid, p in self.pairings.items():
                p["host"] = listed.get(udid, {}).get("remoteHost") or p["host"]
            for s in self.sessions.values():
                self.learn_host(s)
            unknown = [p["name"] for p in self.pairings.values() if not p["host"]]
        return (False, "NOT_FOUND", "No VPN address for " + ", ".join(unknown) + ".") if unknown else (True, "OK", None)

    # ---- troubleshooting ------------------------------------------------------------------
    def troubleshoot_check(self, cmd):
        udid, cache, answers = cmd.get("udid") or None, {}, []

        def devices():
            if "devices" not in cache:
                cache["devices"] = self.devices()
            return cache["devices"]
        for check in cmd.get("checks") or []:
            try:
                # Checks that wait on the network do not hold up the sessions meanwhile.
                with nullcontext() if check in ("internet", "remote_reachable") else self.lock:
                    answers.append(self.check(check, devices, udid))
            except Exception as error:  # one broken check must not lose the others
                answers.append(result(check, "skipped", reason="error", error=str(error)))
        self.emit({"type": "troubleshoot", "request": cmd.get("request"), "checks": answers})

    def check(self, check, devices, udid):
        addresses = self.net["addresses"]
        if check == "runtime":
            missing = self.runtime["missing"]
            return result(check, "fail", reason="missing_packages", packages=missing) if missing \
                else result(check, "ok", python=self.runtime["python"], packages=self.runtime["pinned"])
        if check == "internet":
            # Without a host:port of the run's choosing nothing is sent off this machine: the check
            # then asks only whether the machine has a default route at all.
            if not os.environ.get("ZALREBEX_STUB_INTERNET"):
                return result(check, "ok" if default_route() else "fail")
            host, _, port = os.environ["ZALREBEX_STUB_INTERNET"].rpartition(":")
            try:
                socket.getaddrinfo(host, int(port))
            except OSError as error:
                return result(check, "fail", reason="dns", host=host, error=str(error))
            error = probe(host, int(port), 4)
            return result(check, "fail", reason="unreachable", host=host, error=error) if error else result(check, "ok", host=host)
        if check == "disk_space":
            free = shutil.disk_usage(self.folder).free
            status = "ok" if free >= 2e9 else "warning" if free >= 5e8 else "fail"
            return result(check, status, reason=None if status == "ok" else "low", free_bytes=free, path=self.folder)
        if check == "tailscale":
            tailnet, other = ([a["address"] for a in addresses if a["kind"] == k] for k in ("tailnet", "other"))
            return result(check, "ok", address=tailnet[0]) if tailnet else \
                result(check, "warning", reason="other_vpn", address=other[0]) if other else result(check, "fail", reason="not_connected")
        if check == "remote_enabled":
            return result(check, "ok") if self.remote_enabled else result(check, "fail", fix="remote_enable", reason="off")
        if check.startswith("remote_"):
            return self.check_remote(check, devices, udid)
        visible = [d for d in devices() if d["visible"] and udid in (None, d["identifier"])]
        if check == "device_visible":
            if visible:
                return result(check, "ok", devices=[{"name": d["name"], "udid": d["identifier"]} for d in visible])
            others = [d["name"] for d in devices() if d["visible"]]
            return result(check, "fail", reason="not_connected" if udid else "none", udid=udid, others=others)
        if not visible:
            return result(check, "skipped", reason="no_device")
        d = visible[0]
        self.settle_trust(d)
        named = {"name": d["name"], "udid": d["identifier"]}
        if check == "device_trusted":
            return result(check, "ok", **named) if d["trusted"] else \
                result(check, "fail", fix="pair_trust", reason="denied" if d.get("denied") else "not_trusted", **named)
        if check == "ios_version":
            return result(check, "warning", reason="unknown", **named) if d["osMajor"] is None else \
                result(check, "ok", version=d["osVersion"], major=d["osMajor"], **named)
        if check == "location_service":
            problem = self.not_ready(d)
            if problem:
                fix = {"not_trusted": "pair_trust", "developer_mode_off": "reveal_developer_mode", "ddi_not_mounted": "mount_ddi"}
                return result(check, "fail", fix=fix.get(problem[0]), reason=problem[0], **named)
            mine = [s for s in self.sessions.values() if s["device"] == d["identifier"] or s["name"] == d["name"]]
            broken = [s["name"] for s in mine if s["state"] == "error"]
            if broken:
                return result(check, "fail", fix="restart_session", reason="session_error", names=broken, **named)
            return result(check, "ok", reason="simulating" if any(s["state"] == "simulating" for s in mine) else "idle", **named)
        if not d["trusted"]:
            return result(check, "skipped", reason="not_trusted", **named)
        if check == "developer_mode":
            if not d["needsDeveloperMode"] or d["developerMode"]:
                return result(check, "ok", reason=None if d["needsDeveloperMode"] else "not_required", **named)
            # Once revealed, only the owner can turn it on, on the phone.
            return result(check, "fail", reason="revealed", **named) if d.get("revealed") else \
                result(check, "fail", fix="reveal_developer_mode", reason="off", **named)
        if check == "ddi_mounted":
            if d["ddiMounted"]:
                return result(check, "ok", **named)
            if d["needsDeveloperMode"] and not d["developerMode"]:
                return result(check, "fail", fix="reveal_developer_mode", reason="developer_mode_off", **named)
            return result(check, "fail", fix="mount_ddi", reason="not_mounted", **named, **({"error": d["ddiError"]} if d.get("ddiError") else {}))
        if check == "wifi_sync":
            return result(check, "ok", **named) if d["wifiSync"] else result(check, "fail", fix="enable_wifi_sync", reason="off", **named)
        return result(check, "skipped", reason="unknown")

    def check_remote(self, check, devices, udid):
        pairings = list(self.pairings.items())  # a snapshot: remote_reachable runs unlocked
        if check == "remote_paired":
            return result(check, "ok", devices=[{"name": p["name"], "udid": u} for u, p in pairings]) if pairings \
                else result(check, "fail", fix="remote_pair", reason="none")
        if check == "remote_ios":
            phones = [(p["name"], p["osVersion"]) for _, p in pairings] or \
                [(d["name"], d.get("osVersion")) for d in devices() if d["visible"] and udid in (None, d["identifier"])][:1]
            old = [f"{name} ({version or '?'})" for name, version in phones if (major(version) or 0) < 17]
            return result(check, "skipped", reason="no_device") if not phones else \
                result(check, "fail", reason="too_old", devices=old) if old else result(check, "ok", devices=[n for n, _ in phones])
        if not pairings:
            return result(check, "skipped", reason="not_paired")
        hosts = [p["host"] for _, p in pairings if p["host"]]
        if check == "remote_address":
            unknown = [p["name"] for _, p in pairings if not p["host"]]
            return result(check, "fail", fix="remote_rescan", reason="unknown", devices=unknown) if unknown else result(check, "ok", hosts=hosts)
        if not hosts:
            return result(check, "skipped", reason="no_host")
        if check == "remote_peer_network":
            kinds = {h: kind(h) for h in hosts}
            if "tailnet" in kinds.values() and not any(a["kind"] == "tailnet" for a in self.net["addresses"]):
                return result(check, "fail", reason="no_tailnet", hosts=hosts)
            for reason, wanted in (("lan", ("lan", None)), ("public", ("other",))):
                if any(k in wanted for k in kinds.values()):
                    return result(check, "warning", reason=reason, hosts=[h for h, k in kinds.items() if k in wanted])
            return result(check, "ok", hosts=hosts)
        if check == "remote_reachable":
            failed = {p["host"]: e for _, p in pairings if p["host"] and (e := probe(p["host"], p["port"]))}
            return result(check, "fail", fix="remote_rescan", reason="unreachable", hosts=list(failed), error="; ".join(failed.values())) \
                if failed else result(check, "ok", hosts=hosts)
        return result(check, "skipped", reason="unknown")

    def fix(self, fix, udid):
        """A repair the backend runs itself: (ok, code, message)."""
        if fix in ("remote_enable", "remote_pair", "remote_rescan"):
            return self.set_remote(True) if fix == "remote_enable" else self.pair_remote(udid) if fix == "remote_pair" else self.rescan()
        if fix not in ("pair_trust", "reveal_developer_mode", "mount_ddi", "enable_wifi_sync"):
            return False, "UNKNOWN_FIX", f"unknown fix {fix!r}"
        with self.lock:
            d = self.find(udid)
            if d is None:
                return False, "NO_DEVICE", NOT_CONNECTED
            if fix == "pair_trust":
                if d["trusted"]:
                    return True, "ALREADY_DONE", None
                self.prompt_trust(d)
                self.settle_trust(d)
                return (True, "OK", None) if d["trusted"] else (False, "DENIED", "Trust was declined on the iPhone.") \
                    if d.get("denied") else (False, "PENDING", "Tap Trust on the iPhone and enter its passcode.")
            if not d["trusted"]:
                return False, "NOT_TRUSTED", "The iPhone does not trust this computer."
            if fix == "reveal_developer_mode":
                if not d["needsDeveloperMode"] or d["developerMode"]:
                    return True, "ALREADY_DONE" if d["needsDeveloperMode"] else "NOT_REQUIRED", None
                self.change(d, "revealed", True)
                if d["developerModeAnswer"] != "enable":
                    return True, "REVEALED", None
                self.change(d, "developerMode", True)  # the owner turns it on and restarts the phone
                return True, "OK", None
            if fix == "mount_ddi":
                if d["needsDeveloperMode"] and not d["developerMode"]:
                    return False, "DEVELOPER_MODE_OFF", "Developer Mode is off on the iPhone."
                if d.get("ddiError") and not d["ddiMounted"]:
                    return False, "MOUNT_FAILED", d["ddiError"]
                key = "ddiMounted"
            else:
                key = "wifiSync"
            if d[key]:
                return True, "ALREADY_DONE", None
            self.change(d, key, True)
            return True, "OK", None

    def host_fix(self, fix, udid):
        if fix == "restart_server":
            with self.lock:
                port = self.port or DEFAULT_PORT
                self.close_listener()
                # The old listener needs up to a second to let go of the port.
                for _ in range(30):
                    if not (error := self.listen(port)):
                        break
                    time.sleep(0.1)
            return (False, "BIND_FAILED", error) if error else (True, "OK", None)
        if fix == "restart_session":
            with self.lock:
                running = [s for s in self.sessions.values() if s["pending"] is not None]
                for s in running:
                    s["restarts"] += 1
                    self.apply(s)
            return (True, "OK", None) if running else (False, "NO_SESSION", "No session is running a location.")
        return False, "UNKNOWN_FIX", f"unknown fix {fix!r}"

    def troubleshoot_fix(self, cmd):
        fix = cmd.get("fix") or ""
        run = self.host_fix if cmd["command"] == "troubleshoot-host-fix" else self.fix
        ok, code, message = run(fix, cmd.get("udid") or None)
        self.emit({"type": "troubleshoot", "request": cmd.get("request"), "fix": fix, "ok": ok, "code": code,
                   **({"message": message} if message else {})})
        self.publish()

    # ---- commands -------------------------------------------------------------------------
    def handle(self, cmd):
        name = cmd.get("command")
        handler = {
            "scan": self.scan, "probe": self.probe_or_pair, "pair": self.probe_or_pair, "prepare": self.prepare,
            "rotate_pin": self.rotate_pin, "prevent_sleep": self.set_prevent_sleep, "stop": self.stop,
            "forget": self.forget, "troubleshoot-check": self.troubleshoot_check,
            "troubleshoot-fix": self.troubleshoot_fix, "troubleshoot-host-fix": self.troubleshoot_fix,
            "remote-status": self.remote_status, "remote-test": self.remote_test,
            "remote-enable": lambda c: self.remote_reply("remote-enable", *self.set_remote(True)),
            "remote-disable": lambda c: self.remote_reply("remote-disable", *self.set_remote(False)),
            "remote-pair": lambda c: self.remote_reply("remote-pair", *self.pair_remote()),
            "remote-export": self.remote_export, "remote-forget": self.remote_forget,
        }.get(name)
        if handler is None:
            return self.emit({"type": "error", "action": name, "message": f"unknown command {name!r}"})

        def run():
            try:
                handler(cmd)
            except Exception as error:
                log(traceback.format_exc())
                if name.startswith("remote-"):
                    self.emit({"type": "remote", "action": name, "ok": False, "code": "ERROR", "message": str(error)})
                elif name.startswith("troubleshoot-"):
                    self.emit({"type": "troubleshoot", "request": cmd.get("request"), "error": "error", "message": str(error)})
                else:  # a scan is answered as "list", the action the setup guide waits for
                    self.emit({"type": "error", "action": "list" if name == "scan" else name, "status": "failed",
                               "identifier": cmd.get("identifier"), "message": str(error)})
        if name in THREADED:
            threading.Thread(target=run, daemon=True).start()
        else:
            run()


def main():
    folder = sys.argv[1] if len(sys.argv) > 1 else os.getcwd()
    backend = Backend(folder)
    log(f"device backend stand-in (companion {os.environ.get('ZALREBEX_COMPANION_VERSION', '?')}, Python "
        f"{platform.python_version()}, iPhones from {os.environ.get('ZALREBEX_STUB_DEVICES') or 'nowhere'})")
    with backend.lock:
        error = backend.listen(int(os.environ.get("ZALREBEX_STUB_PORT") or DEFAULT_PORT))
    backend.publish()
    if error:
        backend.emit({"type": "error", "message": error})
    threading.Thread(target=backend.tick, daemon=True).start()
    while line := sys.stdin.readline():  # an empty read: the companion has gone
        if not line.strip():
            continue
        try:
            cmd = json.loads(line)
            if not isinstance(cmd, dict):
                raise ValueError("not a JSON object")
        except ValueError as problem:
            backend.emit({"type": "error", "message": f"unreadable command: {problem}"})
            continue
        if cmd.get("command") == "shutdown":
            break
        backend.handle(cmd)
    with backend.lock:
        backend.close_listener()
    return 0


if __name__ == "__main__":
    sys.exit(main())
