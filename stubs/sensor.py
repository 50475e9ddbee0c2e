#!/usr/bin/env python3
"""Stand-in for the pressure-sensor matrix (a device) on a serial port.

socat makes a pty pair and links one end under a serial-port name (default /dev/ttyUSB0); this
program streams frames into the other end until it is stopped (Ctrl-C or a signal), and socat
then removes the link. A frame is: the head, a 16-bit little-endian length (the frame's bytes),
one more byte, the cells (a byte each, or two little-endian bytes x10 for 16 bit, then two more
bytes), and a 16-bit little-endian sum of every byte before it. A pressed spot moves around the
matrix from frame to frame.
"""
import argparse
import math
import signal
import subprocess
import sys
import time

HEADS = {"8": b"\xA5\x5A\x01", "16": b"\xA5\x5A\x55\xAA\x01", "short": b"\xA5\x5A"}


def frame(head, cells, wide):
    if wide:
        body = b"".join((value * 10).to_bytes(2, "little") for value in cells) + b"\0\0"
    else:
        body = bytes(cells)
    length = len(head) + 3 + len(body) + 2
    data = head + length.to_bytes(2, "little") + b"\0" + body
    return data + (sum(data) & 0xFFFF).to_bytes(2, "little")


def cells(rows, cols, step):
    # A spot of up to 150 (below the head byte 0xA5) circling the matrix.
    y = (rows - 1) / 2 * (1 + 0.6 * math.sin(step / 20))
    x = (cols - 1) / 2 * (1 + 0.6 * math.cos(step / 20))
    radius = max(rows, cols) / 6
    return [int(150 * math.exp(-((r - y) ** 2 + (c - x) ** 2) / radius ** 2)) for r in range(rows) for c in range(cols)]


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", default="/dev/ttyUSB0")
    parser.add_argument("--rows", type=int, default=32)
    parser.add_argument("--cols", type=int, default=32)
    parser.add_argument("--protocol", choices=sorted(HEADS), default="8")
    parser.add_argument("--fps", type=float, default=25)
    args = parser.parse_args()
    socat = subprocess.Popen(["socat", "-u", "STDIN", f"PTY,link={args.port},rawer"], stdin=subprocess.PIPE)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"sensor: {args.rows}x{args.cols}, protocol {args.protocol}, on {args.port}", flush=True)
    step = 0
    try:
        while True:
            socat.stdin.write(frame(HEADS[args.protocol], cells(args.rows, args.cols, step), args.protocol == "16"))
            socat.stdin.flush()
            step += 1
            time.sleep(1 / args.fps)
    except (KeyboardInterrupt, BrokenPipeError):
        pass
    finally:
        socat.terminate()
        socat.wait()


if __name__ == "__main__":
    main()
