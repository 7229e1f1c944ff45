#!/usr/bin/env python3
"""Maker of firmware images and licence files for tests and for the sample update site.

Stand-in material: the images hold pseudo-random bytes (seeded by the arguments, so the same
arguments give the same file), not a real firmware; the licences carry no vendor signature
(zeros), so only the device stand-in (device.py), which checks the layout, takes them.

Usage:
  make_image.py firmware --type FREEDOM --subsystem main|bootloader --version 2.3.4
                         --released 2024-05-01 --size 3000 --out FD.bin.enc
                         [--variant 0] [--compression 0]
  make_image.py licence --product Freedom --description "Freedom 2" --serial FD-0001
                        --owner "Jane Diver" --out jane.lic

--type is a DeviceType name (src/Enums.cs): FREEDOM, FREEDOM3, CCR_CU, CCR_CU15, CCR_HS3,
CCR_HS3T, ... --version is major.minor[.build]; --released a UTC date (YYYY-MM-DD) or seconds
since 1970; --size the image bytes before the filler.

Firmware image (*.bin.enc), shared with the program (src/BPROT.cs t_firmware_hdr,
src/Communication/FirmwareHeaderInfo.cs): a 64-byte header, little-endian:
   0 u32 magic 0x57464C41    4 u8 devtype (DeviceType)   5 u8 subsystem (0 main, 1 bootloader)
   6 u8 variant              7 u8 format                 8 u8 compression (0 none, 1 LZS)
   9 u8 reserved            10 u16 major                12 u16 minor     14 u16 build
  16 u32 released (seconds since 1970-01-01 UTC)        20 u32 size (image bytes before filler)
  24 u32 CRC-32 (zlib) of the size image bytes          28..59 zero
  60 u32 CRC-32 (zlib) of header bytes 0..59
then the image, padded with 0xFF to a multiple of 8 (the "filler").

Licence (*.lic, 256 bytes): ASCII fields padded with spaces: product 16, description 32,
serial 16, owner 64, then the vendor's signature, 128 bytes.
"""
import argparse
import calendar
import random
import struct
import sys
import time
import zlib

MAGIC = 0x57464C41
HEADER_SIZE = 64
LICENCE_SIZE = 256
LICENCE_FIELDS = (("product", 16), ("description", 32), ("serial", 16), ("owner", 64))

# DeviceType of src/Enums.cs
DEVICE_TYPES = {
    "UNDEFINED": 0, "CCR_CU": 1, "FREEDOM": 2, "CCR_HS": 3, "CCR_HS3": 4, "FREEDOM3": 5,
    "CCR_HS3T": 6, "IHUD": 7, "FREEDOM_HUD": 8, "FORCE": 9, "CCR_CU15": 10,
    "BLE_BLUENRG": 11, "BLE_UBLOX": 12,
}
SUBSYSTEMS = {"main": 0, "bootloader": 1}


def header(devtype, subsystem, major, minor, build, released, image, variant=0, fmt=0, compression=0):
    """The 64-byte header of image."""
    hdr = struct.pack("<IBBBBBBHHHIII", MAGIC, devtype, subsystem, variant, fmt, compression, 0,
                      major, minor, build, released, len(image), zlib.crc32(image) & 0xFFFFFFFF)
    hdr += bytes(60 - len(hdr))
    return hdr + struct.pack("<I", zlib.crc32(hdr) & 0xFFFFFFFF)


def parse_header(data):
    """The header fields of data as a dict; None when the magic or the header CRC is wrong."""
    if len(data) < HEADER_SIZE:
        return None
    (magic, devtype, subsystem, variant, fmt, compression, _, major, minor, build, released, size,
     crc) = struct.unpack_from("<IBBBBBBHHHIII", data)
    hdrcrc, = struct.unpack_from("<I", data, 60)
    if magic != MAGIC or hdrcrc != zlib.crc32(data[:60]) & 0xFFFFFFFF:
        return None
    return dict(devtype=devtype, subsystem=subsystem, variant=variant, format=fmt,
                compression=compression, major=major, minor=minor, build=build,
                released=released, size=size, crc=crc)


def build_image(devtype, subsystem, version, released, size, variant=0, compression=0):
    """A whole image file: header, size pseudo-random bytes and the 0xFF filler."""
    parts = [int(p) for p in version.split(".")] + [0, 0]
    seed = "%d/%d/%s/%d/%d" % (devtype, subsystem, version, released, size)
    rnd = random.Random(seed)
    image = bytes(rnd.getrandbits(8) for _ in range(size))
    filler = b"\xff" * (-size % 8)
    return header(devtype, subsystem, parts[0], parts[1], parts[2], released, image,
                  variant, 0, compression) + image + filler


def build_licence(product, description, serial, owner):
    """A licence file without a vendor signature."""
    data = b""
    for (name, width), value in zip(LICENCE_FIELDS, (product, description, serial, owner)):
        text = value.encode("ascii")
        if len(text) > width:
            raise ValueError("%s is longer than %d characters" % (name, width))
        data += text.ljust(width, b" ")
    return data + bytes(LICENCE_SIZE - len(data))


def released_seconds(text):
    return int(text) if text.isdigit() else calendar.timegm(time.strptime(text, "%Y-%m-%d"))


def main(argv):
    parser = argparse.ArgumentParser(description="Makes firmware images and licences for the device stand-in.")
    sub = parser.add_subparsers(dest="what", required=True)
    fw = sub.add_parser("firmware")
    fw.add_argument("--type", required=True, choices=sorted(DEVICE_TYPES))
    fw.add_argument("--subsystem", default="main", choices=sorted(SUBSYSTEMS))
    fw.add_argument("--version", required=True)
    fw.add_argument("--released", default="2024-01-01")
    fw.add_argument("--size", type=int, default=3000)
    fw.add_argument("--variant", type=int, default=0)
    fw.add_argument("--compression", type=int, default=0)
    fw.add_argument("--out", required=True)
    lic = sub.add_parser("licence")
    for name, _ in LICENCE_FIELDS:
        lic.add_argument("--" + name, required=True)
    lic.add_argument("--out", required=True)
    args = parser.parse_args(argv)
    if args.what == "firmware":
        data = build_image(DEVICE_TYPES[args.type], SUBSYSTEMS[args.subsystem], args.version,
                           released_seconds(args.released), args.size, args.variant, args.compression)
    else:
        data = build_licence(args.product, args.description, args.serial, args.owner)
    with open(args.out, "wb") as f:
        f.write(data)


if __name__ == "__main__":
    main(sys.argv[1:])
