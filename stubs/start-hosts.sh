#!/bin/bash
# Starts the stand-in hosts the tests and the example use, unless they already run:
# pcscd (Debian's pcscd, with vsmartcard-vpcd as its virtual reader driver) and the stand-in
# card stubs/basiccard_vicc.py, which plugs into that virtual reader. The stand-ins run under
# Debian's python3, which has python3-pycryptodome.
cd "$(dirname "$0")"
if ! pgrep -x pcscd >/dev/null; then
    pcscd
fi
if ! pgrep -f basiccard_vicc.py >/dev/null; then
    nohup /usr/bin/python3 basiccard_vicc.py >/dev/null 2>&1 &
    # a second stand-in card for stubs/VirtualReaderSimulator.cs, which listens on port 35990
    nohup /usr/bin/python3 basiccard_vicc.py 35990 >/dev/null 2>&1 &
fi
# a pty pair for the serial port: COM41 (/dev/ttyS40) and its far end /tmp/ttyS40-peer; socat
# ends when a side is closed, so it is started again
if ! pgrep -f "link=/dev/ttyS40" >/dev/null; then
    nohup bash -c 'while true; do socat pty,raw,echo=0,link=/dev/ttyS40 pty,raw,echo=0,link=/tmp/ttyS40-peer; done' >/dev/null 2>&1 &
fi
# the stand-in serial card reader on COM42 (/dev/ttyS41)
if ! pgrep -f cybermouse_device.py >/dev/null; then
    nohup /usr/bin/python3 cybermouse_device.py /dev/ttyS41 >/dev/null 2>&1 &
fi
# wait until pcscd has seen the card
for i in $(seq 1 50); do
    python3 - <<'PY' 2>/dev/null && break
import socket; socket.create_connection(("127.0.0.1", 35963), 0.2)
PY
    sleep 0.2
done
for i in $(seq 1 50); do
    [ -e /dev/ttyS40 ] && [ -e /dev/ttyS41 ] && break
    sleep 0.1
done
sleep 1
