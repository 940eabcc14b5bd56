#!/usr/bin/env python3
"""Writes the self-test's zips (src/SelfTest.cs) into the folder given: GalvoRa-win64-test-0001.zip
(the one passed as --source) and, beside it, -0002, -noexe, -flat and -slip."""
import os, random, sys, zipfile

def write(folder, name, entries):
    with zipfile.ZipFile(os.path.join(folder, "GalvoRa-win64-test-" + name + ".zip"), "w", zipfile.ZIP_DEFLATED) as z:
        for path, data in entries:
            z.writestr(zipfile.ZipInfo(path, (2026, 11, 29, 22, 10, 0)), data)

def build(marker, only, exe=True):
    # level0 is random, so it does not compress and the zip is big enough to cancel mid-way.
    files = [("GalvoRa/GalvoRa.exe", b"FAKE GalvoRa.exe for the launcher self-test - not a program. build=" + marker + b"\r\n")] if exe else []
    return files + [("GalvoRa/UnityPlayer.dll", b"fake UnityPlayer.dll\r\n"),
                    ("GalvoRa/GalvoRa_Data/level0", random.Random(marker).randbytes(150000)),
                    ("GalvoRa/" + only, b"this file is only in one build\r\n")]

folder = sys.argv[1]
os.makedirs(folder, exist_ok=True)
write(folder, "0001", build(b"0001", "only_in_0001.txt"))
write(folder, "0002", build(b"0002", "only_in_0002.txt"))
write(folder, "noexe", build(b"noexe", "only_in_noexe.txt", exe=False))
write(folder, "flat", [("GalvoRa.exe", b"FAKE GalvoRa.exe - build=flat\r\n"), ("UnityPlayer.dll", b"fake\r\n")])
write(folder, "slip", [("GalvoRa/GalvoRa.exe", b"build=slip\r\n"), ("../escaped.txt", b"must never be written\r\n")])
