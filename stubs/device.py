#!/usr/bin/env python3
"""Stand-in for the WiFi-to-serial module, which this machine lacks. It keeps a few settings
and answers AT commands from them: `AT+X=V` stores V and answers `+ok`, `AT+X` answers `+ok=V`,
or `+ERR` for an unknown X. Serial side: a pty linked at the path given (/dev/ttyUSB9).
Network side: UDP on 127.0.0.1:<port> (48899); the search keyword gets `<ip>,<mac>,<name>`.
Usage: device.py [link] [port] [keyword]"""
import os, pty, select, signal, socket, sys, tty

link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB9"
port = int(sys.argv[2]) if len(sys.argv) > 2 else 48899
keyword = sys.argv[3] if len(sys.argv) > 3 else "wifi232"
settings = {"NAME": "wifi232", "VER": "1.0", "WMODE": "STA", "UART": "115200,8,1,None,NFC"}
MAC = "ACCF23000001"


def answer(line):
    if line == keyword:
        return "127.0.0.1,%s,%s" % (MAC, settings["NAME"])
    if not line.upper().startswith("AT+"):
        return "+ERR"
    name, eq, value = line[3:].partition("=")
    name = name.upper()
    if eq:
        settings[name] = value
        return "+ok"
    return "+ok=" + settings[name] if name in settings else "+ERR"


master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(("127.0.0.1", port))
signal.signal(signal.SIGTERM, lambda *_: sys.exit())
buffer = b""
try:
    while True:
        for ready in select.select([master, udp], [], [])[0]:
            if ready is udp:
                data, sender = udp.recvfrom(2048)
                udp.sendto((answer(data.decode().strip()) + "\r\n").encode(), sender)
                continue
            buffer += os.read(master, 2048)
            while b"\n" in buffer:
                line, buffer = buffer.split(b"\n", 1)
                if line.strip():
                    os.write(master, (answer(line.decode().strip()) + "\r\n").encode())
finally:
    os.remove(link)
