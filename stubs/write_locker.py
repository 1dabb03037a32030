#!/usr/bin/env python3
"""Stand-in for the desktop application's part that writes the locker file, as its BinaryWriter does:
eight strings (zip file, password, database name, physical name, shared temp folder, attachments folder,
folder list manifest, folder path manifest: a path a line), an Int32 count, then that many supplemental files.
Usage: write_locker.py LOCKER STRING1 ... STRING8 [SUPPLEMENTAL_FILE ...]"""
import struct, sys

def string(text):
    data = text.encode("utf-8")
    n, prefix = len(data), b""
    while n >= 0x80:
        prefix, n = prefix + bytes([n & 0x7F | 0x80]), n >> 7
    return prefix + bytes([n]) + data

args = sys.argv[1:]
with open(args[0], "wb") as locker:
    locker.write(b"".join(string(a) for a in args[1:9]) + struct.pack("<i", len(args[9:])))
    locker.write(b"".join(string(a) for a in args[9:]))
