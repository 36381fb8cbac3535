#!/usr/bin/env python3
"""Stand-in serial card reader for tests: not a real CyberMouse, only a program that speaks the
frames the library's CyberMouse class sends (STX, hex-ASCII header, instruction, length, data and
XOR check, ETX) and answers with the stand-in card of basiccard_vicc.py as the inserted card.

It makes its own pty and links the tty end to the path given (default /dev/ttyS41, i.e. COM42).
A pty cannot carry DTR, so it watches the line in packet mode instead: when the host flushes the
line (the reader's open does so before it waits for the reader), it sends the firmware frame a
real reader sends at power-up. Asked for the reader status, it first reports the card as inserted. T=0 exchanges go to the card, with GET RESPONSE and wrong-length (6Cxx) handling."""
import fcntl
import os
import pty
import select
import struct
import sys
import termios
import time

from basiccard_vicc import ATR, Card

STX, ETX, HEADER = 0x02, 0x03, 0x01
FLUSH = 0x01 | 0x02  # TIOCPKT_FLUSHREAD | TIOCPKT_FLUSHWRITE


def frame(sw, data=b""):
    body = bytes([HEADER, sw >> 8, sw & 0xFF])
    body += bytes([len(data)]) if len(data) < 255 else bytes([255, len(data) >> 8, len(data) & 0xFF])
    body += data
    lrc = 0
    for b in body:
        lrc ^= b
    return bytes([STX]) + (body + bytes([lrc])).hex().upper().encode() + bytes([ETX])


class Reader:
    def __init__(self):
        self.card = Card()
        self.pending = b""       # data waiting for GET RESPONSE
        self.resend = None       # (header, response) answered with 6Cxx

    def t0(self, cmd):
        """One T=0 exchange as EXCHANGE_APDU carries it; returns the reply data."""
        if len(cmd) == 6 and cmd[4] == 0:            # outgoing or no data: header, 00, Le
            le = cmd[5]
            if cmd[0] == 0x00 and cmd[1] == 0xC0:    # GET RESPONSE
                data, self.pending = self.pending[:le or 256], b""
                return data + b"\x90\x00"
            if self.resend and self.resend[0] == cmd[:4] and len(self.resend[1]) - 2 == le:
                rsp, self.resend = self.resend[1], None    # repeated after 6Cxx: not run again
            else:
                rsp = self.card.apdu(cmd[:4] + (bytes([le]) if le else b""))
            data, sw = rsp[:-2], rsp[-2:]
            if data and len(data) != (le or 256):
                self.resend = (cmd[:4], rsp)
                return bytes([0x6C, len(data) & 0xFF])
            return data + sw
        rsp = self.card.apdu(cmd[:-1])                # incoming: header, Lc, data, 00
        if len(rsp) > 2:
            self.pending = rsp[:-2]
            return bytes([0x61, len(self.pending) & 0xFF])
        return rsp

    def command(self, inst, data):
        if inst == 0x03:                              # SET PROTOCOL
            return [frame(0x9000)]
        if inst == 0x01:                              # GET ACR STAT: card inserted, then type, card bit
            return [frame(0xFF01), frame(0x9000, b"StandIn   " + bytes(5) + b"\x01")]
        if inst == 0x80:                              # CARD RESET
            self.card.reset()
            return [frame(0x9000, ATR)]
        if inst == 0x81:                              # CARD POWER OFF
            return [frame(0x9000)]
        if inst == 0xA0:                              # EXCHANGE APDU (T=0)
            return [frame(0x9000, self.t0(data))]
        return [frame(0x6001)]


def parse(buf):
    """Splits one command frame off buf; returns (inst, data, rest) or None."""
    if STX not in buf or ETX not in buf[buf.index(STX):]:
        return None
    start = buf.index(STX)
    end = buf.index(ETX, start)
    raw = bytes.fromhex(buf[start + 1:end].decode())
    n, at = raw[2], 3
    if n == 255:
        n, at = raw[3] << 8 | raw[4], 5
    return raw[1], raw[at:at + n], buf[end + 1:]


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyS41"
    master, slave = pty.openpty()
    tty = os.ttyname(slave)
    attrs = termios.tcgetattr(slave)
    attrs[3] &= ~(termios.ECHO | termios.ICANON | termios.ISIG)
    attrs[1] &= ~termios.OPOST
    termios.tcsetattr(slave, termios.TCSANOW, attrs)
    fcntl.ioctl(master, termios.TIOCPKT, struct.pack("i", 1))
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(tty, link)
    os.close(slave)
    reader, buf, firmware_at = Reader(), b"", None
    while True:
        timeout = None if firmware_at is None else max(0, firmware_at - time.time())
        ready, _, _ = select.select([master], [], [], timeout)
        if not ready:
            os.write(master, frame(0xFF00, b"\x12"))  # firmware frame, version 0x12
            firmware_at = None
            continue
        try:
            packet = os.read(master, 4096)
        except OSError:                               # no one has the tty open
            time.sleep(0.05)
            continue
        if packet[0] != 0:
            if packet[0] & FLUSH:
                reader, buf, firmware_at = Reader(), b"", time.time() + 0.2
            continue
        buf += packet[1:]
        while True:
            got = parse(buf)
            if got is None:
                break
            inst, data, buf = got
            for out in reader.command(inst, data):
                os.write(master, out)


if __name__ == "__main__":
    main()
