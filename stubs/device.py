#!/usr/bin/env python3
"""Stand-in for the room devices (报钟器) and the watch server, which are not rebuilt here.

Listens on 127.0.0.1 port 8000 as a device: every frame that arrives is written to the log as
one line of hex, and the device answers 0x30 (taken). Listens on port 8077 as the watch server:
each notice is logged the same way and answered '0'.
Usage: device.py LOGFILE
"""
import socket
import sys
import threading
import time

LOG = sys.argv[1] if len(sys.argv) > 1 else "device.log"
lock = threading.Lock()


def log(port, data):
    with lock, open(LOG, "a") as f:
        f.write("%s %d %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), port, data.hex()))


def serve(conn, port, answer):
    with conn:
        conn.settimeout(10)
        try:
            while True:
                data = conn.recv(65536)
                if not data:
                    return
                log(port, data)
                conn.sendall(answer)
        except OSError:
            return


def listen(port, answer):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(50)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn, port, answer), daemon=True).start()


threading.Thread(target=listen, args=(8077, b"0"), daemon=True).start()
listen(8000, b"\x30")
