#!/usr/bin/env python3
"""Stand-in for the release build's packing step: appends Huan's files to the setup as its payload.

Usage: python3 stubs/pack.py SETUP.exe OUT.exe NAME=FILE ...
Writes OUT.exe as SETUP.exe followed by the entry table, each file as a raw DEFLATE stream and the
24-byte footer, in the format src/Payload.cs reads. huan-update.mode and huan-release.txt are
packed like any other name. The result is not signed.
"""
import struct
import sys
import zlib


def deflate(data):
    # wbits -15: a raw DEFLATE stream without zlib header, as DeflateStream reads it.
    c = zlib.compressobj(9, zlib.DEFLATED, -15)
    return c.compress(data) + c.flush()


def main(argv):
    if len(argv) < 3 or any("=" not in a for a in argv[2:]):
        sys.exit(__doc__)
    setup, out = argv[0], argv[1]
    entries = []
    for arg in argv[2:]:
        name, path = arg.split("=", 1)
        with open(path, "rb") as f:
            data = f.read()
        entries.append((name.encode("utf-8"), len(data), deflate(data)))

    # Offsets count from the table's first byte, so the table's own length comes first.
    table_len = 4 + sum(4 + len(n) + 24 for n, _, _ in entries)
    table, blobs, offset = [struct.pack("<i", len(entries))], [], table_len
    for name, size, comp in entries:
        table.append(struct.pack("<i", len(name)) + name + struct.pack("<qqq", size, len(comp), offset))
        blobs.append(comp)
        offset += len(comp)

    with open(setup, "rb") as f:
        stub = f.read()
    with open(out, "wb") as f:
        f.write(stub)
        f.write(b"".join(table + blobs))
        f.write(struct.pack("<qq", len(stub), offset) + b"EMBRSETP")


if __name__ == "__main__":
    main(sys.argv[1:])
