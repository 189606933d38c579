# Stand-in for the device support download the program installs (python-windows.json and
# requirements-windows.lock name a Windows Python runtime and pinned wheels from servers this
# machine cannot reach). It builds a backend folder for ZALREBEX_BACKEND:
#   backend/                  a copy of the stand-in backend (stubs/backend)
#   python.tar.gz             the runtime archive; its python/python.exe is a shell script that
#                             starts this machine's Python in a venv of its own beside it, so pip
#                             installs there and nowhere else (the venv sees this machine's pip
#                             through its site-packages). One file under Lib/test/ is there for
#                             the program to leave out when unpacking. The real runtime's pip (>= 24.1)
#                             takes "--progress-bar raw"; the pip here may not, so the script
#                             passes "off" in its place.
#   wheels/                   a small local pymobiledevice3 wheel (no network, no index)
#   requirements-windows.lock pins that wheel by its sha256 and points pip at wheels/
#   python-windows.json       the archive's loopback URL, size and sha256
# Usage: python3 stubs/make-device-support.py FOLDER [--url-base http://127.0.0.1:PORT] [--version 4.0.0]
# Serve FOLDER with: python3 -m http.server --bind 127.0.0.1 PORT -d FOLDER
# A run with another --version makes a changed lock (an update; same major: the previous runtime
# can still run, other major: it cannot). The archive is the same bytes on every run.
import argparse
import base64
import gzip
import hashlib
import io
import json
import os
import platform
import shutil
import sys
import tarfile
import zipfile

WRAPPER = """#!/bin/sh
# Stand-in python.exe: this machine's Python in a venv beside this file.
here=$(cd "$(dirname "$0")" && pwd)
[ -x "$here/venv/bin/python" ] || "{python}" -m venv --without-pip --system-site-packages "$here/venv" || exit 1
prev=
for a do
  shift
  [ "$prev" = --progress-bar ] && [ "$a" = raw ] && a=off
  set -- "$@" "$a"; prev=$a
done
exec "$here/venv/bin/python" "$@"
"""


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def wheel(version):
    """A py3-none-any wheel with METADATA, WHEEL and RECORD, the same bytes for the same version."""
    info = f"pymobiledevice3-{version}.dist-info"
    files = {
        "pymobiledevice3/__init__.py": f'"""Stand-in package."""\n__version__ = "{version}"\n',
        f"{info}/METADATA": f"Metadata-Version: 2.1\nName: pymobiledevice3\nVersion: {version}\n",
        f"{info}/WHEEL": "Wheel-Version: 1.0\nGenerator: make-device-support\nRoot-Is-Purelib: true\nTag: py3-none-any\n",
    }
    record = "".join(
        f"{name},sha256={base64.urlsafe_b64encode(hashlib.sha256(text.encode()).digest()).rstrip(b'=').decode()},{len(text.encode())}\n"
        for name, text in files.items()) + f"{info}/RECORD,,\n"
    files[f"{info}/RECORD"] = record
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for name, text in files.items():
            archive.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), text)
    return buffer.getvalue()


def runtime_archive():
    script = WRAPPER.replace("{python}", sys.executable).encode()
    buffer = io.BytesIO()
    with tarfile.open(fileobj=buffer, mode="w", format=tarfile.PAX_FORMAT) as tar:
        for name, data, mode in (("python", None, 0o755), ("python/python.exe", script, 0o755),
                                 ("python/Lib/test/skipped.txt", b"left out when unpacked\n", 0o644)):
            entry = tarfile.TarInfo(name)
            entry.mode, entry.mtime = mode, 0
            if data is None:
                entry.type = tarfile.DIRTYPE
                tar.addfile(entry)
            else:
                entry.size = len(data)
                tar.addfile(entry, io.BytesIO(data))
    out = io.BytesIO()
    with gzip.GzipFile(fileobj=out, mode="wb", mtime=0) as gz:
        gz.write(buffer.getvalue())
    return out.getvalue()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("folder")
    parser.add_argument("--url-base", default="http://127.0.0.1:48707")
    parser.add_argument("--version", default="4.0.0")
    args = parser.parse_args()
    folder = os.path.abspath(args.folder)
    os.makedirs(os.path.join(folder, "wheels"), exist_ok=True)
    shutil.rmtree(os.path.join(folder, "backend"), ignore_errors=True)
    shutil.copytree(os.path.join(os.path.dirname(os.path.abspath(__file__)), "backend"),
                    os.path.join(folder, "backend"), ignore=shutil.ignore_patterns("__pycache__"))
    data = wheel(args.version)
    name = f"pymobiledevice3-{args.version}-py3-none-any.whl"
    with open(os.path.join(folder, "wheels", name), "wb") as f:
        f.write(data)
    with open(os.path.join(folder, "requirements-windows.lock"), "w", encoding="utf-8") as f:
        f.write(f"# Stand-in lock: one local wheel, no index.\n--no-index\n--find-links {os.path.join(folder, 'wheels')}\n"
                f"pymobiledevice3=={args.version} \\\n    --hash=sha256:{sha256(data)}\n")
    archive = runtime_archive()
    with open(os.path.join(folder, "python.tar.gz"), "wb") as f:
        f.write(archive)
    manifest = {"version": platform.python_version(), "url": args.url_base.rstrip("/") + "/python.tar.gz",
                "sha256": sha256(archive), "size": len(archive), "archive_root": "python"}
    with open(os.path.join(folder, "python-windows.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, indent=2)
    print(folder)


if __name__ == "__main__":
    main()
