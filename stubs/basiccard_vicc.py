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
in memory. It does secure messaging (START and END ENCRYPTION; DES/3DES enhanced and CRC forms,
AES CBC, EAX, OMAC) with the keys below or a key component's data, and key authentication (GET
CHALLENGE, EXTERNAL and INTERNAL AUTHENTICATE, VERIFY against the key component's data).
It reads its EEPROM (READ EEPROM with the address in P1P2, or in 3 data bytes that the answer
echoes), reports free memory (EEPROM: what files and components leave of EEPROM_LEN; RAM: what
open files leave of RAM_LEN, each holding its path and a 4-byte position), keeps an assigned NAD,
a selected application (an existing file; 69D2 for a missing one), a load sequence (Start; End or
Abort only after Start) and a secure transport session (end only after start). GRANT PRIVILEGE
adds a privilege component to a file's rights list, which READ RIGHTS LIST returns from record P1
(counted from 0). AUTHENTICATE FILE takes as signature the HMAC-MD5 of the selected application
file's content keyed with the key component's data (66C7 when it differs). FILE IO 0xA7 sets
(P2 flag 4 read, 8 write, 2 with the key numbers of the first two data bytes) or, with flag 16,
clears a file's locks; P2 0 sets its custom lock, on. 0xA8 answers the read, write and custom
lock tags (0 none, 1 or 2 keys, 3 locked without keys; custom 2 on) and the two read and two
write key numbers (FF none). Other instructions give 6D00, other classes 6E00."""
import fnmatch
import functools
import hmac
import operator
import os
import socket
import struct
import sys
import time

try:
    from Cryptodome.Cipher import AES, DES, DES3
    from Cryptodome.Hash import CMAC
except ImportError:
    from Crypto.Cipher import AES, DES, DES3
    from Crypto.Hash import CMAC

# The card's keys: numbered keys for the plain and professional START ENCRYPTION, and the
# customer key of the KDP start. Each is cut to the algorithm's key length.
KEYS = {
    1: bytes.fromhex("0123456789ABCDEFFEDCBA98765432100F1E2D3C4B5A69788796A5B4C3D2E1F0"),
    2: bytes.fromhex("00112233445566778899AABBCCDDEEFF"),
}
CUSTOMER_KEY = bytes.fromhex("2B7E151628AED2A6ABF7158809CF4F3C762E7160F38B4DA56A784D9045190CFE")
KEY_COMPONENT, PRIVILEGE_COMPONENT = 0x70, 0x30
# key length of each algorithm code: DES, 3DES (CRC forms from 0x23), AES CBC, EAX, OMAC
KEYLEN = {0x21: 8, 0x22: 16, 0x23: 8, 0x24: 16, 0x25: 24, 0x31: 16, 0x32: 24, 0x33: 32,
          0x41: 16, 0x42: 24, 0x43: 32, 0x81: 16, 0x82: 24, 0x83: 32}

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
        self.info = {}  # path -> [lock tags and key numbers, rights list]

    def meta(self, p):
        return self.info.setdefault(p, [bytearray([0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF]), []])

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
            self.info.pop(p, None)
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
            self.info.pop(p, None)
        elif code == 0x87:  # Rename
            old, new = self.path(data[1:1 + data[0]]), self.path(data[1 + data[0]:])
            if old not in self.files and old not in self.dirs:
                return FE_NOTFOUND, b""
            if new in self.files or new in self.dirs:
                return FE_EXISTS, b""
            if old in self.info:
                self.info[new] = self.info.pop(old)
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
        elif code in (0xA7, 0xA8):  # set or clear locks (P2 flags, two key numbers), lock info
            p = self.path(data[2:] if code == 0xA7 else data)
            if p not in self.files and p not in self.dirs:
                return FE_NOTFOUND, b""
            locks = self.meta(p)[0]
            if code == 0xA8:
                return FE_SUCCESS, bytes(locks)
            keys = [k for k in data[:2] if k != 0xFF] if num & 2 else []
            for bit, i in ((4, 0), (8, 1)):
                if num & bit:
                    locks[i] = 0 if num & 16 else len(keys) or 3
                    locks[3 + 2 * i:5 + 2 * i] = bytes(([] if num & 16 else keys) + [0xFF, 0xFF])[:2]
            if not num & 12:
                locks[2] = 0 if num & 16 else 2
        else:
            return FE_BADPARAM, b""
        return FE_SUCCESS, b""


def xor(a, b):
    return bytes(x ^ y for x, y in zip(a, b))


def crc32(data):
    """The library's Crc32: reflected, constant 0xA3000000, start 0, no final XOR."""
    v = 0
    for d in data:
        for _ in range(8):
            v = (v >> 1) ^ 0xA3000000 if (v ^ d) & 1 else v >> 1
            d >>= 1
    return struct.pack(">I", v)


def block_cipher(algo, key):
    if algo < 0x30:
        return DES.new(key, DES.MODE_ECB) if len(key) == 8 else DES3.new(key, DES3.MODE_ECB)
    return AES.new(key, AES.MODE_ECB)


class Session:
    """One secure messaging session: the algorithm, its key and the chain block or nonce."""

    def __init__(self, algo, key, ra, rc, pro):
        self.algo, self.key, self.pro = algo, key, pro
        if algo < 0x40:
            self.ecb = block_cipher(algo, key)
            b = self.b = self.ecb.block_size
            self.chain = ra[:b // 4] + rc[:b // 2] + ra[b // 4:b // 2]
        self.nonce = ra[:4] + rc[:8] + ra[4:8]

    def cbc(self, data, enc):
        """CBC with one chain for both directions; a partial last block is encrypted over the
        tail of the one before, as MessageCrypt does."""
        b, c, out = self.b, self.chain, bytearray(data)
        n, r = divmod(len(data), b)
        if enc:
            for i in range(n):
                c = out[i * b:(i + 1) * b] = self.ecb.encrypt(xor(c, data[i * b:(i + 1) * b]))
            if r:
                c = out[-b:] = self.ecb.encrypt(xor(c[:r], data[n * b:]) + c[r:])
        else:
            blocks = bytes(data[:n * b])
            if r:
                x = self.ecb.decrypt(data[-b:])
                out[n * b:] = xor(x[:r], data[n * b - b:n * b - b + r])
                blocks = blocks[:-b + r] + x[r:]
            for i in range(n):
                out[i * b:(i + 1) * b] = xor(self.ecb.decrypt(blocks[i * b:(i + 1) * b]), c)
                c = blocks[i * b:(i + 1) * b]
            c = data[-b:]
        self.chain = bytes(c)
        return bytes(out)

    def omac(self, data):
        return CMAC.new(self.key, data, ciphermod=AES).digest()

    def eax(self, header, data, enc):
        """EAX with this session's nonce; the tag becomes the next nonce."""
        n = self.omac(bytes(16) + self.nonce)
        out = AES.new(self.key, AES.MODE_CTR, nonce=b"", initial_value=n).encrypt(data)
        self.nonce = xor(xor(n, self.omac(bytes(15) + b"\x01" + header)),
                         self.omac(bytes(15) + b"\x02" + (out if enc else data)))
        return out, self.nonce

    def unwrap(self, a, data, le):
        """The plain command from a wrapped one, or an error status word (bytes of 2)."""
        if self.algo >= 0x41:
            body, tag = data[:-16], data[-16:]
            lep = tag[15] if le is None else le  # T=0 carries Le' in the tag's last byte
            hdr = a[:4] + bytes([len(data), lep])
            if self.algo >= 0x81:
                plain, check = body, self.omac(hdr[:5] + body + hdr[5:])
            else:
                plain, check = self.eax(hdr, body, False)
            if check != tag and not (le is None and check[:15] == tag[:15]):
                return b"\x66\xC5"
            le = {16: None, 0: 0}.get(lep, lep - 16)
        elif self.pro:
            pt = self.cbc(data, False)
            plain, trailer = pt[:-self.b], pt[-self.b:]
            head = a[:4] + (bytes([len(plain)]) if plain else b"")
            if trailer[2:-4] != bytes(self.b - 6) or crc32(head + plain + trailer[:2]) != trailer[-4:]:
                return b"\x66\xC2"
            le = trailer[1] if trailer[0] else None
        else:
            pt = self.cbc(data, False)
            plain, le = pt[5:-3], pt[-3]
            if pt[:4] != a[:4] or pt[4] != len(plain) or pt[-2:] != b"\0\0":
                return b"\x66\xC3"
        return a[:4] + (bytes([len(plain)]) + plain if plain else b"") + (bytes([le]) if le is not None else b"")

    def wrap(self, rsp):
        data, sw = rsp[:-2], rsp[-2:]
        if self.algo >= 0x41:
            if sw != OK and sw[0] != 0x61:
                return sw
            if self.algo >= 0x81:
                return data + self.omac(rsp) + sw
            return b"".join(self.eax(sw, data, True)) + sw
        if self.pro:
            return self.cbc(rsp + bytes(self.b - 6) + crc32(rsp), True) + OK
        return self.cbc(rsp + bytes(6), True) + OK


EEPROM_START, EEPROM_LEN, RAM_LEN = 0x2000, 0x1000, 0x400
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
        self.sm = None  # Session while encrypting
        self.challenge = None  # the last GET CHALLENGE
        self.nad, self.app, self.loading, self.transport = 0, None, False, None

    def reset(self):
        """What a reset or power-off ends: open files, secure messaging and transport, the
        selected application."""
        self.fs.open.clear()
        self.sm = self.transport = self.app = None

    def key_component(self, cid):
        c = self.components.get(cid)
        return bytes(c[3]) if c and c[0] == KEY_COMPONENT else None

    def eeprom_range(self, addr, length):
        end = EEPROM_START + EEPROM_LEN
        if not EEPROM_START <= addr < end or addr + length > end:
            return None
        return addr - EEPROM_START

    def apdu(self, a):
        """One APDU as it arrives: while encrypting, the command is checked and unwrapped and the
        answer wrapped; a command that fails its check ends the session."""
        if len(a) < 4:
            return b"\x67\x00"
        data, le = parse(a)
        if a[1] == 0x10:
            return self.start(a, data)
        if self.sm is None:
            return b"\x66\xC1" if a[1] == 0x12 else self.run(a)
        plain = self.sm.unwrap(a, data, le)
        if len(plain) == 2 or a[1] == 0x12:
            self.sm = None
            return plain if len(plain) == 2 else OK
        return self.sm.wrap(self.run(plain))

    def start(self, a, data):
        """START ENCRYPTION: KDP (P1 bit 08, P2 FC..FF), multi-application (key component in P1P2,
        algorithm and challenge in the data), plain (4-byte challenge) or professional."""
        p1, p2 = a[2], a[3]
        kdp, multi = p1 & 0x08 and p2 >= 0xFC, len(data) % 2 == 1
        if kdp:
            algo, key = p1 & ~0x08, CUSTOMER_KEY
            data = data[:4 if algo < 0x30 else 0 if algo > 0x80 else 8]  # the challenge; a KDP follows
        elif multi:
            algo, key, data = data[0], self.key_component(p1 << 8 | p2), data[1:]
        else:
            algo, key = p1, KEYS.get(p2)
        if key is None:
            return b"\x66\x11"
        plain = not (kdp or multi) and len(data) == 4  # T=0 does not carry Le 4
        if algo == 0:
            algo = 0x22 if len(key) >= 16 else 0x21
        if algo not in KEYLEN or (plain and algo > 0x30):
            return b"\x66\x15"
        if len(key) < KEYLEN[algo]:
            return b"\x66\x13"
        rc = os.urandom(len(data))
        self.sm = Session(algo, key[:KEYLEN[algo]], data, rc, not plain or 0x23 <= algo <= 0x25)
        return rc + OK if plain else bytes([algo]) + rc + OK

    def run(self, a):
        cla, ins, p1, p2 = a[:4]
        data, le = parse(a)
        le = le or 0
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
                return b"\x6A\x02"
            if ins == 0x04:
                self.eeprom[at:at + length] = bytes([0xFF]) * length
            elif ins == 0x06:
                self.eeprom[at:at + length] = data
            else:
                return struct.pack(">H", crc16(self.eeprom[at:at + length])) + OK
            return OK
        if ins == 0x08:  # READ EEPROM at P1P2, or at the 3-byte address in the data, echoed
            addr, n = p1 << 8 | p2, le or 256
            if data:  # Le less the echo; where T=0 carries no Le, all up to the EEPROM's end
                addr = int.from_bytes(data[:3], "big")
                n = min((le or 256) - 3, EEPROM_START + EEPROM_LEN - addr)
            at = self.eeprom_range(addr, n)
            if at is None:
                return b"\x6A\x02"
            return data[:3] + bytes(self.eeprom[at:at + n]) + OK
        if ins == 0x48:  # GET FREE MEMORY: EEPROM and RAM
            used = sum(map(len, self.fs.files.values()))
            used += sum(len(b"".join(c[1:])) for c in self.components.values())
            ram = RAM_LEN - sum(len(f[0]) + 4 for f in self.fs.open.values())
            return struct.pack(">HH", max(0, EEPROM_LEN - used), ram) + OK
        if ins == 0x16:  # ASSIGN NAD
            self.nad = p1
            return OK
        if ins == 0xA0:  # SELECT APPLICATION
            p = self.fs.path(data)
            if p not in self.fs.files:
                return b"\x69\xD2"
            self.app = p
            return OK
        if ins == 0xB8:  # LOAD SEQUENCE: Start 1, End 2, Abort 3
            if p1 not in (1, 2, 3):
                return b"\x6A\x00"
            if (p1 == 1) == self.loading:
                return b"\x69\xD7" if self.loading else b"\x69\xD8"
            self.loading = p1 == 1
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
        if ins in (0xB2, 0xB6):  # GRANT PRIVILEGE P1P2 to a file, READ RIGHTS LIST of a file from P1
            p = self.fs.path(data)
            if p not in self.fs.files and p not in self.fs.dirs:
                return b"\x69\xC1"
            rights = self.fs.meta(p)[1]
            if ins == 0xB6:
                return b"".join(struct.pack(">H", r) for r in rights[p1:p1 + (le or 256) // 2]) + OK
            if cid not in self.components:
                return b"\x69\xC1"
            if self.components[cid][0] != PRIVILEGE_COMPONENT:
                return b"\x69\xC8"
            if cid not in rights:
                rights.append(cid)
            return OK
        if ins == 0xBA:  # SECURE TRANSPORT: start with key P1P2, algorithm and nonce; end without data
            if bool(data) == (self.transport is not None):
                return b"\x69\xDD" if data else b"\x69\xDE"
            if data and self.key_component(cid) is None:
                return b"\x69\xC1"
            self.transport = (cid, data[0], data[1:]) if data else None
            return OK
        if ins == 0x40:  # GET CHALLENGE
            self.challenge = os.urandom(le)
            return self.challenge + OK
        if ins in (0x42, 0x44, 0x46, 0xB4):  # EXTERNAL, INTERNAL AUTHENTICATE, VERIFY, AUTHENTICATE FILE
            key = self.key_component(cid)
            if key is None:
                return b"\x69\xC1"
            if ins == 0xB4:
                if self.app not in self.fs.files:
                    return b"\x69\xD2"
                mac = hmac.new(key, bytes(self.fs.files[self.app]), "md5").digest()
                return OK if hmac.compare_digest(mac, data) else b"\x66\xC7"
            if ins == 0x46:
                return OK if data == key else b"\x66\xC7"
            if data[0] not in KEYLEN or len(key) < KEYLEN[data[0]]:
                return b"\x66\x15" if data[0] not in KEYLEN else b"\x66\x13"
            ecb = block_cipher(data[0], key[:KEYLEN[data[0]]])
            if ins == 0x44:
                return ecb.encrypt(data[1:]) + OK
            ok = self.challenge is not None and ecb.encrypt(self.challenge) == data[1:]
            self.challenge = None
            return OK if ok else b"\x66\xC7"
        if ins == 0x14:  # ECHO, each byte plus P1
            return bytes((b + p1) & 0xFF for b in data) + OK
        if ins == 0x18:  # FILE IO
            self.fs.le = le or 256
            err, reply = self.fs.io(p1, p2, data)
            return bytes([err]) + (reply if err == 0 else b"") + OK
        return b"\x6D\x00"


def parse(a):
    """Data and Le (None if absent) of a short APDU."""
    body, data, le = a[4:], b"", None
    if len(body) == 1:
        le = body[0]
    elif len(body) > 1:
        data = body[1:1 + body[0]]
        if len(body) > 1 + body[0]:
            le = body[1 + body[0]]
    return data, le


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
                        card.reset()
                else:
                    send(sock, card.apdu(msg))
        except (EOFError, OSError):
            sock.close()
            time.sleep(0.5)


if __name__ == "__main__":
    main()
