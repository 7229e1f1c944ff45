#!/usr/bin/env python3
"""Stand-in for Alvotra units in bootloader mode on a USB serial port.

Plays one Freedom-family unit, or a CCR: the control unit on the cable, its handset on route
"0", and optionally a second control unit on route "1" with its handset on "1.0". It speaks the
link below on stdin/stdout; socat makes that a serial port that Mono's SerialPort lists, and the
program needs the pty shim (stubs/ptyshim) to open it:

  gcc -shared -fPIC -O2 -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
  socat pty,raw,echo=0,link=/dev/ttyUSB0 \\
      EXEC:"python3 stubs/Device/device.py --state /tmp/unit --unit cable FREEDOM 2.1 1.0"
  LD_PRELOAD=$PWD/stubs/ptyshim/libptyshim.so mono src/bin/Debug/net48/FirmwareManager.exe

Stopping socat unplugs the unit. Arguments:
  --state DIR      where the units keep what they hold: DIR/<route>/unit.json (devtype, fver,
                   bver, floadtime, flen, scpu), firmware.bin and bootloader.bin (the last images
                   written, header included) and licence.lic. A unit whose folder exists starts
                   from it, whatever its --unit says; delete the folder to start afresh.
  --unit ROUTE TYPE FW BOOT
                   one unit (repeat for a CCR): ROUTE cable, 0, 1 or 1.0; TYPE a DeviceType name
                   (FREEDOM, FREEDOM3, CCR_CU, CCR_CU15, CCR_HS3, CCR_HS3T, ...); FW and BOOT
                   major.minor of the firmware and bootloader it starts with (FW 0.0: none);
                   a new unit holds images of them made by make_image.py (24,576 and 4,096 B).
                   Example CCR: --unit cable CCR_CU15 1.3 1.1 --unit 0 CCR_HS3 1.3 1.0
                   --unit 1 CCR_CU15 1.3 1.1 --unit 1.0 CCR_HS3T 1.3 1.0
                   (socat takes ':' and ',' in EXEC as its own separators: the arguments use
                   spaces.)
  --licence ROUTE FILE
                   a licence file the unit on ROUTE starts with; without it the unit has none.
  --log FILE       one line per request (default: stderr).

Link (shared with src/Communication/SerialLink.cs, BprotLink.cs and src/BPROT.cs):
  p1 frame: 0x7E, payload length u16, payload, CRC-16/CCITT (poly 0x1021, start 0xFFFF) of the
    length bytes and the payload, u16. All numbers little-endian. A frame with a wrong CRC is
    answered with state BPROT_MSG_CRCERROR (254) and msg 0; the program sends it again.
  BPROT packet (the payload): srcAddr u32, dstAddr u32, msg u8, datalen u16, datalen bytes.
    dstAddr routes: 0 the unit on the cable; each hop of a path is a byte, hop + 1, the first
    hop lowest: "0" = 0x01, "1" = 0x02, "1.0" = 0x0102. A request for a unit that is absent,
    restarting or behind a unit running its firmware gets no answer.
  Reply: srcAddr and dstAddr swapped, the request's msg, payload = state u8 (BProtocolState:
    200 success, 255 error, 254 frame CRC, 253 image CRC, 252 header) + data.
  Requests (BProtocolCommandType) and their data:
    100 STATUSINFO      -> devtype u8, fver u16, bver u16 (major high byte, minor low byte),
                           floadtime u32 (seconds since 1970, last successful image write, 0 never),
                           flen u32 (main firmware size), scpu u32 (CPU id)
    109 WRITE_START     64-byte image header -> 252 when its magic or CRC is wrong, 255 when it is
                           for another device type or subsystem than main/bootloader
    102 WRITE_PAGE, 110 WRITE_PAGE_ENC  offset u32 + image bytes (encrypted images are kept as
                           sent; nothing decrypts them) -> 255 without WRITE_START or past the image
    101 WRITE_FINISH    -> 253 when fewer than size bytes came or their CRC-32 differs from the
                           header's; else the unit holds the image: main firmware sets fver, flen,
                           floadtime; a bootloader sets bver, floadtime
    105 RUNFW           after a bootloader write: the unit restarts (1 s silent) and answers with
                           the new bootloader; else, holding a main firmware, it runs it and stops
                           answering until the stand-in is restarted; else 255
    107 WRITE_LICENSE   offset u32 + licence bytes (offset 0 starts a new licence)
    106 LICENSE_FINISH  -> 255 unless the licence is 256 bytes with printable ASCII fields and a
                           product and serial (the stand-in has no vendor key: it checks the
                           layout, not the signature); else the unit holds it
    108 READ_LICENSE    offset u32, count u16 -> licence length u16 (0: none) + those bytes
Image and licence layouts: see make_image.py.
"""
import argparse
import json
import os
import random
import shutil
import struct
import sys
import time
import zlib

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import make_image  # noqa: E402

START = 0x7E
MAX_PAYLOAD = 1024
SUCCESS, ERROR, CRCERROR, FWCRCERROR, HDRCRCERROR = 200, 255, 254, 253, 252
STATUSINFO, WRITE_FINISH, WRITE_PAGE, RUNFW, LICENSE_FINISH = 100, 101, 102, 105, 106
WRITE_LICENSE, READ_LICENSE, WRITE_START, WRITE_PAGE_ENC = 107, 108, 109, 110
RESTART_SECONDS = 1.0
NAMES = {v: k for k, v in make_image.DEVICE_TYPES.items()}
MSG_NAMES = {STATUSINFO: "STATUSINFO", WRITE_FINISH: "WRITE_FINISH", WRITE_PAGE: "WRITE_PAGE",
             RUNFW: "RUNFW", LICENSE_FINISH: "LICENSE_FINISH", WRITE_LICENSE: "WRITE_LICENSE",
             READ_LICENSE: "READ_LICENSE", WRITE_START: "WRITE_START", WRITE_PAGE_ENC: "WRITE_PAGE_ENC"}


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
            crc &= 0xFFFF
    return crc


def frame(payload):
    body = struct.pack("<H", len(payload)) + payload
    return bytes([START]) + body + struct.pack("<H", crc16(body))


def route_address(route):
    address = 0
    if route != "cable":
        for i, hop in enumerate(route.split(".")):
            address |= (int(hop) + 1) << (8 * i)
    return address


def version(text):
    major, minor = (text.split(".") + ["0"])[:2]
    return (int(major) & 0xFF) << 8 | int(minor) & 0xFF


class Unit:
    def __init__(self, state_dir, route, devtype, fw, boot, licence):
        self.route, self.dir = route, os.path.join(state_dir, route)
        self.running, self.silent_until = False, 0.0
        self.session = self.licence_buf = self.last_written = None
        if os.path.exists(os.path.join(self.dir, "unit.json")):
            with open(os.path.join(self.dir, "unit.json")) as f:
                self.status = json.load(f)
            return
        os.makedirs(self.dir, exist_ok=True)
        devtype = make_image.DEVICE_TYPES[devtype]
        self.status = dict(devtype=devtype, fver=version(fw), bver=version(boot),
                           floadtime=0, flen=0, scpu=random.getrandbits(32))
        # The unit starts holding images of the versions it was given.
        for name, subsystem, ver in (("bootloader.bin", 1, boot), ("firmware.bin", 0, fw)):
            if version(ver):
                image = make_image.build_image(devtype, subsystem, ver, 0, 4096 if subsystem else 24576)
                self.write_file(name, image)
                if subsystem == 0:
                    self.status["flen"] = make_image.parse_header(image)["size"]
        if licence:
            shutil.copyfile(licence, os.path.join(self.dir, "licence.lic"))
        self.save()

    def write_file(self, name, data):
        with open(os.path.join(self.dir, name), "wb") as f:
            f.write(data)

    def read_file(self, name):
        path = os.path.join(self.dir, name)
        if not os.path.exists(path):
            return b""
        with open(path, "rb") as f:
            return f.read()

    def save(self):
        with open(os.path.join(self.dir, "unit.json"), "w") as f:
            json.dump(self.status, f, indent=1)

    def reachable(self):
        return not self.running and time.time() >= self.silent_until

    def handle(self, msg, data):
        """The state and data of the reply to a request."""
        s = self.status
        if msg == STATUSINFO:
            return SUCCESS, struct.pack("<BHHIII", s["devtype"], s["fver"], s["bver"], s["floadtime"], s["flen"], s["scpu"])
        if msg == WRITE_START:
            hdr = make_image.parse_header(data) if len(data) == make_image.HEADER_SIZE else None
            if hdr is None:
                return HDRCRCERROR, b""
            if hdr["devtype"] != s["devtype"] or hdr["subsystem"] not in (0, 1):
                return ERROR, b""
            self.session = dict(header=bytes(data), hdr=hdr, image=bytearray(), enc=None)
            return SUCCESS, b""
        if msg in (WRITE_PAGE, WRITE_PAGE_ENC):
            if self.session is None or len(data) < 4:
                return ERROR, b""
            offset, = struct.unpack_from("<I", data)
            image, end = self.session["image"], offset + len(data) - 4
            if offset > len(image) or end > self.session["hdr"]["size"] + 7:
                return ERROR, b""
            image[offset:end] = data[4:]
            self.session["enc"] = msg == WRITE_PAGE_ENC
            return SUCCESS, b""
        if msg == WRITE_FINISH:
            if self.session is None:
                return ERROR, b""
            hdr, image = self.session["hdr"], bytes(self.session["image"])
            if len(image) < hdr["size"] or zlib.crc32(image[:hdr["size"]]) & 0xFFFFFFFF != hdr["crc"]:
                return FWCRCERROR, b""
            ver = (hdr["major"] & 0xFF) << 8 | hdr["minor"] & 0xFF
            if hdr["subsystem"] == 0:
                self.write_file("firmware.bin", self.session["header"] + image)
                s.update(fver=ver, flen=hdr["size"])
                self.last_written = "firmware"
            else:
                self.write_file("bootloader.bin", self.session["header"] + image)
                s.update(bver=ver)
                self.last_written = "bootloader"
            s["floadtime"] = int(time.time())
            self.save()
            return SUCCESS, b""
        if msg == RUNFW:
            if self.last_written == "bootloader":
                self.last_written = None
                self.silent_until = time.time() + RESTART_SECONDS
                return SUCCESS, b""
            if s["fver"] and self.read_file("firmware.bin"):
                self.running = True
                return SUCCESS, b""
            return ERROR, b""
        if msg == WRITE_LICENSE:
            if len(data) < 4:
                return ERROR, b""
            offset, = struct.unpack_from("<I", data)
            if offset == 0:
                self.licence_buf = bytearray()
            if self.licence_buf is None or offset > len(self.licence_buf):
                return ERROR, b""
            self.licence_buf[offset:offset + len(data) - 4] = data[4:]
            return SUCCESS, b""
        if msg == LICENSE_FINISH:
            if self.licence_buf is None or not licence_layout_ok(bytes(self.licence_buf)):
                return ERROR, b""
            self.write_file("licence.lic", bytes(self.licence_buf))
            return SUCCESS, b""
        if msg == READ_LICENSE:
            if len(data) < 6:
                return ERROR, b""
            offset, count = struct.unpack_from("<IH", data)
            licence = self.read_file("licence.lic")
            return SUCCESS, struct.pack("<H", len(licence)) + licence[offset:offset + count]
        return ERROR, b""


def licence_layout_ok(data):
    if len(data) != make_image.LICENCE_SIZE:
        return False
    text = data[:128]
    if any(b < 0x20 or b > 0x7E for b in text):
        return False
    return text[0:16].strip() != b"" and text[48:64].strip() != b""


def take(buf):
    """(payload, crc_error) of the first whole frame in buf, removing it; (None, False) if none."""
    while True:
        start = buf.find(bytes([START]))
        if start < 0:
            del buf[:]
            return None, False
        del buf[:start]
        if len(buf) < 3:
            return None, False
        length, = struct.unpack_from("<H", buf, 1)
        if length > MAX_PAYLOAD:
            del buf[0]
            continue
        if len(buf) < length + 5:
            return None, False
        body, crc = bytes(buf[1:3 + length]), struct.unpack_from("<H", buf, 3 + length)[0]
        if crc16(body) != crc:
            del buf[0]
            return None, True
        del buf[:length + 5]
        return body[2:], False


class Device:
    def __init__(self, state_dir, units, licences, log):
        self.units = {}
        for route, devtype, fw, boot in units:
            self.units[route_address(route)] = Unit(state_dir, route, devtype, fw, boot, licences.get(route))
        self.log = log

    def path_reachable(self, address):
        """The unit at address when it and the units the route passes (the control unit on the
        cable, then each hop before the last) answer; else None."""
        unit = self.units.get(address)
        if unit is None or not unit.reachable():
            return None
        hops, rest = [], address
        while rest:
            hops.append(rest & 0xFF)
            rest >>= 8
        upstream, prefix = [0] if hops else [], 0
        for i, hop in enumerate(hops[:-1]):
            prefix |= hop << (8 * i)
            upstream.append(prefix)
        if any(up not in self.units or not self.units[up].reachable() for up in upstream):
            return None
        return unit

    def answer(self, payload):
        if len(payload) < 11 or struct.unpack_from("<H", payload, 9)[0] != len(payload) - 11:
            return reply(0, 0, 0, CRCERROR, b"")
        src, dst, msg, _ = struct.unpack_from("<IIBH", payload)
        unit = self.path_reachable(dst)
        if unit is None:
            self.log("%s to address %#x: no answer" % (MSG_NAMES.get(msg, msg), dst))
            return None
        state, data = unit.handle(msg, payload[11:])
        self.log("%s to %s (%s): %s" % (MSG_NAMES.get(msg, msg), unit.route, NAMES.get(unit.status["devtype"]), state))
        return reply(dst, src, msg, state, data)

    def run(self, fd_in, fd_out):
        buf = bytearray()
        while True:
            chunk = os.read(fd_in, 4096)
            if not chunk:
                return
            buf += chunk
            while True:
                payload, crc_error = take(buf)
                if crc_error:
                    self.log("damaged frame")
                    os.write(fd_out, frame(reply(0, 0, 0, CRCERROR, b"")))
                    continue
                if payload is None:
                    break
                answer = self.answer(payload)
                if answer is not None:
                    os.write(fd_out, frame(answer))


def reply(src, dst, msg, state, data):
    return struct.pack("<IIBH", src, dst, msg, 1 + len(data)) + bytes([state]) + data


def main(argv):
    parser = argparse.ArgumentParser(description="Stand-in unit in bootloader mode on stdin/stdout.")
    parser.add_argument("--state", required=True)
    parser.add_argument("--unit", action="append", required=True, nargs=4, metavar=("ROUTE", "TYPE", "FW", "BOOT"))
    parser.add_argument("--licence", action="append", default=[], nargs=2, metavar=("ROUTE", "FILE"))
    parser.add_argument("--log")
    args = parser.parse_args(argv)
    os.makedirs(args.state, exist_ok=True)
    out = open(args.log, "a") if args.log else sys.stderr

    def log(text):
        out.write("%s %s\n" % (time.strftime("%H:%M:%S"), text))
        out.flush()

    Device(args.state, args.unit, dict(args.licence), log).run(sys.stdin.fileno(), sys.stdout.fileno())


if __name__ == "__main__":
    main(sys.argv[1:])
