#!/usr/bin/env python3
"""Stand-in for the Z-Fi device, not its firmware: plays the device on a pseudo-terminal.

It holds the memory of each I/O group, sized from src/SymbolTable.dat, and answers the program's
serial frames: a read (0x02 or 0x04, start, length) with the bytes and their 2-byte checksum, 0x05
and 0x07 with the whole v or s section, a write (0x01, start, length, data) with the checksum of the
data. As the device does, it works on a 2 (Calculate) or a 3 (Zero) written to p.afr_mode: the next
read of p.afr_mode still shows that mode, and then the mode is back to 0 (Off), Zero first setting
every byte of m.afr_results to 255 (no data).

usage: zfi_device.py COMPORT_TXT [--link PATH] [SECTION=V[,V...] ...]
  COMPORT_TXT  the program's ComPort.txt (in its user folder): the pty's path is written there
  --link PATH  also makes PATH a link to the pty (for example COM3, the port that _test1 opens)
  SECTION=...  starting bytes of a section, e.g. v=1,23 s.g=3; a single value fills the section
The pty's path is printed on the first line once the device answers.
"""
import os
import pty
import signal
import sys
import tty

TABLE = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'SymbolTable.dat')
READ_GROUPS = (0x02, 0x04)
WHOLE_GROUPS = {0x05: 'v', 0x07: 's'}
WRITE, PARAM_AND_MAP = 0x01, 0x02
OFF, CALCULATE, ZERO = 0, 2, 3


def load_sections():
    sections = {}
    with open(TABLE) as f:
        for line in f.read().splitlines()[1:]:
            columns = line.split('\t')
            if len(columns) >= 4:
                sections[columns[0]] = tuple(int(c) for c in columns[1:4])
    return sections


SECTIONS = load_sections()
MEMORY = {}
for group, start, length in SECTIONS.values():
    MEMORY[group] = bytearray(max(len(MEMORY.get(group, b'')), start + length))


def section_bytes(name):
    group, start, length = SECTIONS[name]
    return MEMORY[group][start:start + length]


def set_section(name, values):
    group, start, length = SECTIONS[name]
    if len(values) == 1:
        values = values * length
    if len(values) > length:
        raise SystemExit('%s holds %d bytes, %d given' % (name, length, len(values)))
    MEMORY[group][start:start + len(values)] = bytes(values)


def checksum(data):
    total = sum(data) & 0xffff
    return bytes([total >> 8, total & 0xff])


def finish_afr_mode():
    mode = section_bytes('p.afr_mode')[0]
    if mode == ZERO:
        set_section('m.afr_results', [255])
    if mode in (CALCULATE, ZERO):
        set_section('p.afr_mode', [OFF])


def serve(master):
    def read_exact(count):
        data = b''
        while len(data) < count:
            data += os.read(master, count - len(data))
        return data

    afr_mode_start = SECTIONS['p.afr_mode'][1]
    working = False
    while True:
        cmd = read_exact(1)[0]
        if cmd in WHOLE_GROUPS:
            data = section_bytes(WHOLE_GROUPS[cmd])
        elif cmd in READ_GROUPS or cmd == WRITE:
            high, low, length = read_exact(3)
            start = (high << 8) | low
            if cmd == WRITE:
                data = read_exact(length)
                MEMORY[PARAM_AND_MAP][start:start + length] = data
                working = section_bytes('p.afr_mode')[0] in (CALCULATE, ZERO)
                os.write(master, checksum(data))
                continue
            data = MEMORY[cmd][start:start + length]
            if working and cmd == PARAM_AND_MAP and start <= afr_mode_start < start + length:
                working = False
                finish_afr_mode()
        else:
            continue  # not a command of the device: no answer
        os.write(master, bytes(data) + checksum(data))


def main(args):
    if not args or args[0].startswith('-'):
        raise SystemExit(__doc__)
    comport_txt, link = args[0], None
    rest = args[1:]
    while rest:
        arg = rest.pop(0)
        if arg == '--link':
            link = rest.pop(0)
        else:
            name, values = arg.split('=', 1)
            set_section(name, [int(v) & 0xff for v in values.split(',')])

    master, slave = pty.openpty()
    tty.setraw(slave)  # the slave stays open here, so reads wait while no program has the port open
    path = os.ttyname(slave)
    with open(comport_txt, 'w') as f:
        f.write(path)
    if link:
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(path, link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(path, flush=True)
    try:
        serve(master)
    finally:
        if link and os.path.islink(link):
            os.remove(link)


if __name__ == '__main__':
    main(sys.argv[1:])
