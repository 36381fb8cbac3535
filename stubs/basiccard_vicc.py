#!/usr/bin/env python3
"""Stand-in card for tests and the example: not a real BasicCard, only a small program that
answers like one. It connects to vsmartcard-vpcd (the virtual reader driver of pcscd) on
localhost:35963 and speaks vpcd's socket protocol: every message is a 2-byte big-endian length
and a payload; a 1-byte payload is a control code (0 power off, 1 power on, 2 reset, 4 get ATR),
anything longer is a command APDU that gets a response APDU.

The card answers the BasicCard commands the library's services send (class C0): GET STATE,
SET STATE, the EEPROM commands of the loader (size, clear, write, CRC-16/CCITT), GET APPLICATION
ID, ECHO, the component commands (create, find, name, read/write attributes and data, delete)
and the FILE IO system codes of BasicCardFileIO, on an EEPROM, components and a file system kept
in memory. Other instructions give 6D00, other classes 6E00."""
import fnmatch
import functools
import operator
import socket
import struct
import sys
import time

# TS, T0 (TD1 follows, 10 historical bytes), TD1 (T=0, TD2 follows), TD2 (T=1), history, TCK
ATR = bytes([0x3B, 0x8A, 0x80, 0x01]) + b"BasicCard!"
ATR += bytes([functools.reduce(operator.xor, ATR[1:])])

APP_ID = b"STANDIN"
OK = b"\x90\x00"

# file error codes of BasicCardFileError
FE_SUCCESS, FE_BADFILENUM, FE_NOTFOUND, FE_NOTOPEN = 0, 3, 4, 5
FE_EXISTS, FE_NOTDIR, FE_DIRNOTEMPTY, FE_BADPARAM = 16, 18, 19, 31


class FileSystem:
    def __init__(self):
        self.dirs = {"\\"}
        self.files = {}  # path -> bytearray
        self.cwd = "\\"
        self.open = {}  # number -> [path, position]

    def path(self, name):
        name = name.decode("latin-1")
        p = name if name.startswith("\\") else self.cwd.rstrip("\\") + "\\" + name
        parts = []
        for part in p.split("\\"):
            if part in ("", "."):
                continue
            if part == "..":
                if parts:
                    parts.pop()
            else:
                parts.append(part.upper())
        return "\\" + "\\".join(parts)

    def parent_ok(self, p):
        return p.rsplit("\\", 1)[0] or "\\" in self.dirs

    def children(self, d):
        pre = d.rstrip("\\") + "\\"
        return [x for x in sorted(self.dirs | set(self.files)) if x != d and x.startswith(pre)
                and "\\" not in x[len(pre):]]

    def io(self, code, num, data):
        """Returns (error, reply bytes) for one FILE IO system code."""
        s16 = lambda v: struct.pack(">H", v & 0xFFFF)
        s32 = lambda v: struct.pack(">i", v)
        if code == 0x80:  # MkDir
            p = self.path(data)
            if p in self.dirs or p in self.files:
                return FE_EXISTS, b""
            self.dirs.add(p)
        elif code == 0x81:  # RmDir
            p = self.path(data)
            if p not in self.dirs:
                return FE_NOTFOUND, b""
            if self.children(p):
                return FE_DIRNOTEMPTY, b""
            self.dirs.discard(p)
        elif code == 0x82:  # ChDir
            p = self.path(data)
            if p not in self.dirs:
                return FE_NOTDIR, b""
            self.cwd = p
        elif code == 0x83:  # CurDir
            return FE_SUCCESS, self.cwd.encode("latin-1")
        elif code in (0x84, 0x85):  # FindFile count / get
            n = 0
            if code == 0x85:
                n, data = struct.unpack(">H", data[:2])[0], data[2:]
            full = self.path(data if data else b"*")  # pattern with its directory
            folder, pat = full.rsplit("\\", 1)
            names = [c.rsplit("\\", 1)[1] for c in self.children(folder or "\\")]
            names = [x for x in names if fnmatch.fnmatchcase(x, pat.replace("*.*", "*"))]
            if code == 0x84:
                return FE_SUCCESS, s16(len(names))
            if not 1 <= n <= len(names):
                return FE_NOTFOUND, b""
            return FE_SUCCESS, names[n - 1].encode("latin-1")
        elif code == 0x86:  # Kill
            p = self.path(data)
            if p not in self.files:
                return FE_NOTFOUND, b""
            del self.files[p]
        elif code == 0x87:  # Rename
            old, new = self.path(data[1:1 + data[0]]), self.path(data[1 + data[0]:])
            if old not in self.files and old not in self.dirs:
                return FE_NOTFOUND, b""
            if new in self.files or new in self.dirs:
                return FE_EXISTS, b""
            if old in self.files:
                self.files[new] = self.files.pop(old)
            else:
                self.dirs.discard(old)
                self.dirs.add(new)
        elif code == 0x89:  # Open, P2 = mode
            p = self.path(data[2:])
            if p in self.dirs:
                return FE_NOTDIR, b""
            mode = num & 0xF0  # 0x20 Binary, 0x30 Input, 0x40 Output, 0x50 Random, 0x60 Append
            if p not in self.files:
                if mode == 0x30:
                    return FE_NOTFOUND, b""
                self.files[p] = bytearray()
            if mode == 0x40:
                self.files[p] = bytearray()
            n = 1
            while n in self.open:
                n += 1
            self.open[n] = [p, len(self.files[p]) if mode == 0x60 else 0]  # 0-based here
            return FE_SUCCESS, s16(n)
        elif code == 0x8B:  # Close all
            self.open.clear()
        elif code in (0x8A, 0x8D, 0x8E, 0x8F, 0x90, 0x91, 0x92, 0x93, 0x94):
            if num not in self.open:
                return FE_NOTOPEN, b""
            f = self.open[num]
            content = self.files[f[0]]
            if code == 0x8A:
                del self.open[num]
            elif code == 0x8D:
                return FE_SUCCESS, s32(len(content))
            elif code == 0x8E:
                return FE_SUCCESS, s32(f[1] + 1)  # card positions are 1-based
            elif code == 0x8F:
                f[1] = struct.unpack(">i", data[:4])[0] - 1
            elif code == 0x90:
                return FE_SUCCESS, s16(-1 if f[1] >= len(content) else 0)
            elif code in (0x91, 0x92):
                if code == 0x92:
                    f[1] = struct.unpack(">i", data[:4])[0] - 1
                return FE_SUCCESS, bytes(content[f[1]:f[1] + self.le])
            else:
                if code == 0x94:
                    f[1], data = struct.unpack(">i", data[:4])[0] - 1, data[4:]
                content.extend(bytes(max(0, f[1] - len(content))))
                content[f[1]:f[1] + len(data)] = data
                f[1] += len(data)
        elif code == 0xA9:  # file attributes
            p = self.path(data)
            if p in self.dirs:
                return FE_SUCCESS, s16(0x50)  # BasicCardFileAttrib.Dir
            if p in self.files:
                return FE_SUCCESS, s16(0x40)  # BasicCardFileAttrib.File
            return FE_NOTFOUND, b""
        else:
            return FE_BADPARAM, b""
        return FE_SUCCESS, b""


EEPROM_START, EEPROM_LEN = 0x2000, 0x1000
CARD_TYPE = bytes([2, 1])  # Enhanced BasicCard 2.1


def crc16(data):
    """CRC-16/CCITT (polynomial 0x1021, start 0), the EEPROM check sum of this stand-in."""
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


class Card:
    def __init__(self):
        self.fs = FileSystem()
        self.state = 3  # RUN
        self.eeprom = bytearray(EEPROM_LEN)
        self.components = {}  # id -> [type, name, attributes, data]

    def eeprom_range(self, addr, length):
        if addr < EEPROM_START or addr + length > EEPROM_START + EEPROM_LEN:
            return None
        return addr - EEPROM_START

    def apdu(self, a):
        if len(a) < 4:
            return b"\x67\x00"
        cla, ins, p1, p2 = a[:4]
        body = a[4:]
        data, le = b"", 0
        if len(body) == 1:
            le = body[0]
        elif len(body) > 1:
            data = body[1:1 + body[0]]
            if len(body) > 1 + body[0]:
                le = body[1 + body[0]]
        if cla != 0xC0:
            return b"\x6E\x00"
        if ins == 0x00:  # GET STATE: state and card type
            return bytes([self.state]) + CARD_TYPE + OK
        if ins == 0x0C:  # SET STATE
            self.state = p1
            return OK
        if ins == 0x02:  # EEPROM SIZE: start and length
            return struct.pack(">HH", EEPROM_START, EEPROM_LEN) + OK
        if ins in (0x04, 0x06, 0x0A):  # CLEAR, WRITE, CRC of EEPROM at P1P2
            addr = p1 << 8 | p2
            length = len(data) if ins == 0x06 else struct.unpack(">H", data[:2])[0]
            at = self.eeprom_range(addr, length)
            if at is None:
                return b"\x6B\x00"
            if ins == 0x04:
                self.eeprom[at:at + length] = bytes([0xFF]) * length
            elif ins == 0x06:
                self.eeprom[at:at + length] = data
            else:
                return struct.pack(">H", crc16(self.eeprom[at:at + length])) + OK
            return OK
        if ins == 0x0E:  # GET APPLICATION ID, index P1 only 0
            if p1 != 0:
                return b"\x6A\x83"
            return APP_ID + OK
        cid = p1 << 8 | p2
        if ins == 0xA2:  # CREATE COMPONENT: name and attribute lengths, name, attributes, data
            name, attr = data[2:2 + data[0]], data[2 + data[0]:2 + data[0] + data[1]]
            if any(c[0] == p1 and c[1] == name for c in self.components.values()):
                return b"\x69\xC3"
            new = max(self.components, default=0) + 1
            self.components[new] = [p1, name, attr, data[2 + data[0] + data[1]:]]
            return struct.pack(">H", new) + OK
        if ins == 0xAE:  # FIND COMPONENT by type and name
            for k, c in self.components.items():
                if c[0] == p1 and c[1] == data:
                    return struct.pack(">H", k) + OK
            return b"\x69\xC1"
        if ins in (0xA4, 0xA6, 0xA8, 0xAA, 0xAC, 0xB0):  # by component id in P1P2
            if cid not in self.components:
                return b"\x69\xC1"
            c = self.components[cid]
            if ins == 0xA4:
                del self.components[cid]
            elif ins in (0xA6, 0xAA):
                c[2 if ins == 0xA6 else 3] = data
            else:
                return bytes(c[{0xA8: 2, 0xAC: 3, 0xB0: 1}[ins]]) + OK
            return OK
        if ins == 0x14:  # ECHO, each byte plus P1
            return bytes((b + p1) & 0xFF for b in data) + OK
        if ins == 0x18:  # FILE IO
            self.fs.le = le or 256
            err, reply = self.fs.io(p1, p2, data)
            return bytes([err]) + (reply if err == 0 else b"") + OK
        return b"\x6D\x00"


def send(sock, payload):
    sock.sendall(struct.pack(">H", len(payload)) + payload)


def recv_exact(sock, n):
    buf = b""
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            raise EOFError
        buf += chunk
    return buf


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 35963
    while True:
        try:
            sock = socket.create_connection(("127.0.0.1", port))
            if sock.getsockname() == sock.getpeername():  # a port with no listener connected to itself
                sock.close()
                raise OSError
        except OSError:
            time.sleep(0.5)
            continue
        card = Card()
        try:
            while True:
                n = struct.unpack(">H", recv_exact(sock, 2))[0]
                msg = recv_exact(sock, n)
                if n == 1:
                    if msg[0] == 4:
                        send(sock, ATR)
                    elif msg[0] in (0, 2):
                        card.fs.open.clear()
                else:
                    send(sock, card.apdu(msg))
        except (EOFError, OSError):
            sock.close()
            time.sleep(0.5)


if __name__ == "__main__":
    main()
