# Stand-in for Apple's Mobile Device Service (the usbmux service that Apple Devices / iTunes
# installs on Windows), which the companion only probes by connecting to 127.0.0.1:27015
# (BackendHost.CheckAppleDeviceSupportAsync). It listens there, accepts each connection and closes
# it at once, and runs until it is killed.
#
#   python3 stubs/apple-mobile-device-service.py [--port 27015]
import argparse
import socket


def main():
    parser = argparse.ArgumentParser(description="Apple Mobile Device Service stand-in")
    parser.add_argument("--port", type=int, default=27015)
    args = parser.parse_args()
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", args.port))
    server.listen()
    print(f"Apple Mobile Device Service stand-in listening on 127.0.0.1:{args.port}", flush=True)
    while True:
        conn, _ = server.accept()
        conn.close()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
