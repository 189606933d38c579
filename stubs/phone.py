# Stand-in for the ZalreBex phone app on an iPhone: it connects to the companion's device backend
# (stubs/backend, or the real one) with the pairing PIN and a device name, asks for a simulated
# location, and prints every line the backend sends. It stays connected until stopped (Ctrl-C) or
# until the backend closes the connection. Lines typed on stdin while it runs: "LAT LON" sends a
# new location, "stop" ends the simulation, "quit" disconnects.
#
#   python3 stubs/phone.py --pin 123456 --name "Test iPhone" [--host 127.0.0.1] [--port 47843]
#                          [--lat 48.85 --lon 2.35] [--udid ID] [--session ID]
#
# Protocol (one JSON object per line each way):
#   phone -> backend: {"hello": PIN, "name": NAME[, "udid": ID][, "session": ID]} first, then
#                     {"location": [lat, lon]} or {"stop": true}
#   backend -> phone: {"welcome": SESSION_ID, "state", "transport", "location"} or
#                     {"rejected": "wrong_pin"|"locked", "failures"?, "lockout_seconds"} (then it closes);
#                     {"simulating": [lat, lon]}, {"error": TEXT, "state": "error"}, {"stopped": true},
#                     {"forgotten": true} (then it closes), {"replaced": true}
import argparse
import json
import socket
import sys
import threading


def main():
    parser = argparse.ArgumentParser(description="ZalreBex phone app stand-in")
    parser.add_argument("--pin", required=True)
    parser.add_argument("--name", default="iPhone")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=47843)
    parser.add_argument("--lat", type=float)
    parser.add_argument("--lon", type=float)
    parser.add_argument("--udid", help="the iPhone's identifier, as the backend lists it")
    parser.add_argument("--session", help="a session id from an earlier welcome, to take it up again")
    args = parser.parse_args()

    try:
        conn = socket.create_connection((args.host, args.port), timeout=10)
    except OSError as error:
        print(f"cannot connect to {args.host}:{args.port}: {error}", flush=True)
        return 1
    conn.settimeout(None)

    def send(message):
        conn.sendall((json.dumps(message) + "\n").encode())

    hello = {"hello": args.pin, "name": args.name}
    hello.update({key: value for key, value in (("udid", args.udid), ("session", args.session)) if value})
    send(hello)
    reader = conn.makefile("r", encoding="utf-8")
    first = reader.readline()
    if not first:
        print("the backend closed the connection", flush=True)
        return 1
    print("server:", first.strip(), flush=True)
    if "welcome" not in json.loads(first):
        return 2
    if args.lat is not None and args.lon is not None:
        send({"location": [args.lat, args.lon]})

    def typed():
        # Only lines the user types; a closed or absent stdin leaves the phone connected.
        for line in sys.stdin:
            words = line.split()
            try:
                if words == ["stop"]:
                    send({"stop": True})
                elif words == ["quit"]:
                    conn.shutdown(socket.SHUT_RDWR)
                    return
                elif len(words) == 2:
                    send({"location": [float(words[0]), float(words[1])]})
            except (OSError, ValueError) as error:
                print(f"not sent: {error}", flush=True)
    threading.Thread(target=typed, daemon=True).start()

    try:
        for line in reader:
            print("server:", line.strip(), flush=True)
    except KeyboardInterrupt:
        pass
    except OSError as error:
        print(f"connection lost: {error}", flush=True)
    print("disconnected", flush=True)
    return 0


if __name__ == "__main__":
    try:
        sys.exit(main())
    except KeyboardInterrupt:
        sys.exit(0)
