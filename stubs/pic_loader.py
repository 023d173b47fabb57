#!/usr/bin/env python3
"""Stand-in for a PIC running its serial loader, on a pseudo-terminal (the PIC itself is not rebuilt).

Usage: pic_loader.py PORT DEVICE.def
Links PORT (for example bin/COM1, since the program opens a port name relative to its working folder)
to a new pseudo-terminal. Each time the program opens the port it sends the first character of the
device's ID_CODE, then for each block reads the address (high, low), BSIZE words (low byte first) and
one checksum byte, replies 'o' when all those bytes add up to 0 modulo 256 and 'x' when they do not,
and prints the block. It serves one write after another until it is stopped."""
import os, re, select, sys, time, tty


def setting(text, label):
    return re.search(r"^" + label + r" *= *(.*?)\s*$", text, re.M).group(1)


def read_exactly(fd, count):
    data = b""
    while len(data) < count:
        try:
            chunk = os.read(fd, count - len(data))
        except OSError:  # EIO: the program closed the port
            return None
        if not chunk:
            return None
        data += chunk
    return data


def main():
    port, def_file = sys.argv[1], sys.argv[2]
    text = open(def_file).read()
    id_code, bsize = setting(text, "ID_CODE"), int(setting(text, "BSIZE"), 16)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    os.close(slave)
    print(f"PIC stand-in ({def_file}) on {port}", flush=True)
    poller = select.poll()
    poller.register(master, select.POLLIN)
    while True:
        if any(event & select.POLLHUP for _, event in poller.poll(100)):  # nobody has the port open
            time.sleep(0.05)
            continue
        time.sleep(0.2)  # let the program set the line up before the loader starts
        os.write(master, id_code[0].encode())
        print("started", flush=True)
        while (block := read_exactly(master, 2 + 2 * bsize + 1)) is not None:
            ok = sum(block) & 0xFF == 0
            os.write(master, b"o" if ok else b"x")
            words = " ".join(f"{block[i] | block[i + 1] << 8:04X}" for i in range(2, 2 + 2 * bsize, 2))
            print(f"{block[0] << 8 | block[1]:04X}: {words} {'ok' if ok else 'NG'}", flush=True)
        print("closed", flush=True)


if __name__ == "__main__":
    main()
