#!/usr/bin/env python3
"""Builds the update server stand-in's sample site in stubs/UpdateServer/site (or the folder given).

    python3 stubs/UpdateServer/make_site.py [folder]

What it writes (served by UpdateServer.exe; "{base}" in products.json becomes the server's address):
  products.json           Freedom (7011, FD), Freedom3 (7044, FD3) and CCR Liberty (7030, CCR),
                          three firmware versions each, the newest of them mode "Test"
  version.txt             newest manager version, then its release time "yyyy-MM-dd HH:mm:ss"
  AlreTecSetup.exe        the installer's stand-in, compiled with mcs from setup/AlreTecSetup.cs
  firmware/FD_<ver>.zip   7011: FD_BOOTUPD.bin.enc, FD.bin.enc; 7044: FD3_BOOTUPD.bin.enc, FD3.bin.enc
                          (bootloader first: ZipTools puts the last "FD3*" entry into the 7044 slot)
  firmware/liberty_<ver>.zip  CU, CU15, HS3O, HS3T images and their *_BOOTUPD bootloader images
  ReleaseNotes.txt        in the middle (newest World) package of each product

Firmware images (*.bin.enc) are made by the device stand-in's maker, stubs/Device/make_image.py,
in the format the program and the device stand-in share (described at its top): a 64-byte header
(device type, subsystem, version, release time, size, CRCs), then pseudo-random bytes standing for
an encrypted payload, padded with 0xFF to a multiple of 8.
"""
import calendar, json, os, shutil, subprocess, sys, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, os.path.join(HERE, "..", "Device"))
from make_image import build_image, DEVICE_TYPES  # noqa: E402

MANAGER_VERSION, MANAGER_RELEASED = "3.2.0", "2025-05-12 10:30:00"


def image(devtype, subsystem, version, released, size):
    return build_image(DEVICE_TYPES[devtype], subsystem, version,
                       calendar.timegm(tuple(int(p) for p in released.split("-")) + (12, 0, 0)), size)


def package(path, entries):
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in entries:
            z.writestr(zipfile.ZipInfo(name, (2025, 1, 1, 0, 0, 0)), data)


# product id, name, description, type, licence, package prefix, versions (version, released, mode,
# bootloader version), images (entry name, devtype, subsystem, size)
PRODUCTS = [
    ("7011", "Freedom", "dive computer", "FD", True, "FD_",
     [("1.4.180", "2024-03-01", "World", "1.2"), ("1.5.210", "2024-09-16", "World", "1.3"),
      ("1.6.230", "2025-02-10", "Test", "1.3")],
     [("FD_BOOTUPD.bin.enc", "FREEDOM", 1, 1029), ("FD.bin.enc", "FREEDOM", 0, 2053)]),
    ("7044", "Freedom3", "dive computer", "FD3", True, "FD_",
     [("3.0.50", "2024-05-20", "World", "2.0"), ("3.1.72", "2024-11-04", "World", "2.1"),
      ("3.2.80", "2025-03-03", "Test", "2.1")],
     [("FD3_BOOTUPD.bin.enc", "FREEDOM3", 1, 1029), ("FD3.bin.enc", "FREEDOM3", 0, 2053)]),
    ("7030", "CCR Liberty", "closed circuit rebreather", "CCR", False, "liberty_",
     [("2.10.400", "2024-04-08", "World", "1.5"), ("2.11.410", "2024-10-21", "World", "1.6"),
      ("2.12.420", "2025-04-14", "Test", "1.6")],
     [("CU_BOOTUPD.bin.enc", "CCR_CU", 1, 1029), ("CU15_BOOTUPD.bin.enc", "CCR_CU15", 1, 1029),
      ("HS3O_BOOTUPD.bin.enc", "CCR_HS3", 1, 1029), ("HS3T_BOOTUPD.bin.enc", "CCR_HS3T", 1, 1029),
      ("CU.bin.enc", "CCR_CU", 0, 2053), ("CU15.bin.enc", "CCR_CU15", 0, 2053),
      ("HS3O.bin.enc", "CCR_HS3", 0, 2053), ("HS3T.bin.enc", "CCR_HS3T", 0, 2053)]),
]


def main():
    site = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "site"))
    for name in ("firmware", "products.json", "version.txt", "AlreTecSetup.exe"):
        path = os.path.join(site, name)
        if os.path.isdir(path):
            shutil.rmtree(path)
        elif os.path.exists(path):
            os.remove(path)
    os.makedirs(os.path.join(site, "firmware"))

    products = []
    for pid, name, description, ptype, licence, prefix, versions, images in PRODUCTS:
        firmware = []
        for index, (version, released, mode, boot) in enumerate(versions):
            entries = [(entry, image(devtype, sub, boot if sub else version, released, size))
                       for entry, devtype, sub, size in images]
            if index == 1:
                entries.append(("ReleaseNotes.txt", ("%s firmware %s (%s)\n\n- Faster start.\n"
                                                     "- Fixes the display of the dive log.\n"
                                                     % (name, version, released)).encode()))
            package(os.path.join(site, "firmware", "%s%s.zip" % (prefix, version)), entries)
            item = {"version": version, "released": released, "mode": mode,
                    "url": "{base}/firmware/%s%s.zip" % (prefix, version)}
            if ptype == "CCR":
                item.update(minBootloaderVersionCu=boot, minBootloaderVersionCu15=boot,
                            minBootloaderVersionHs=boot, minBootloaderVersionHst=boot)
            else:
                item["minBootloaderVersion"] = boot
            firmware.append(item)
        products.append({"id": pid, "name": name, "description": description, "type": ptype,
                         "licence": licence, "communication": ["Basic"], "firmware": firmware})

    with open(os.path.join(site, "products.json"), "w") as f:
        json.dump(products, f, indent=2)
        f.write("\n")
    with open(os.path.join(site, "version.txt"), "w") as f:
        f.write("%s\n%s\n" % (MANAGER_VERSION, MANAGER_RELEASED))
    subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(site, "AlreTecSetup.exe"),
                    os.path.join(HERE, "setup", "AlreTecSetup.cs")], check=True)
    print("sample site written to", site)


if __name__ == "__main__":
    main()
