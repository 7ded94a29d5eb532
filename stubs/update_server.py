#!/usr/bin/env python3
"""Stand-in for the update server (the setting ServerHost).

Lays out ROOT/download/ from its arguments and serves ROOT on 127.0.0.1 with Python's http.server:
  update.v2.txt   a VERSION=URL line (CRLF) for each version offered, after a '#' comment
  xlib.zip        xlib/python.exe (the app stand-in, stubs/python) and xlib/app/main.py (a placeholder)
  chrome-win.zip  a blank chrome-win/chrome.exe
  update_V.zip    for each version V offered, holding updated_to_V.txt (update_xlib_V.zip with --update-xlib)

  python3 stubs/update_server.py --root DIR [--port 8000] [--update-xlib] [--delay S] VERSION [VERSION ...]
--delay holds each update package back S seconds, as a slow link does.
"""
import argparse
import functools
import http.server
import os
import time
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def lay_out(root, port, versions, update_xlib, python_exe):
    download = os.path.join(root, "download")
    os.makedirs(download, exist_ok=True)
    with zipfile.ZipFile(os.path.join(download, "xlib.zip"), "w") as z:
        z.write(python_exe, "xlib/python.exe")
        z.writestr("xlib/app/main.py", "# placeholder: the python.exe stand-in (stubs/python) serves the app\n")
    with zipfile.ZipFile(os.path.join(download, "chrome-win.zip"), "w") as z:
        z.writestr("chrome-win/chrome.exe", b"")
    lines = ["# versions offered by the update server stand-in"]
    for ver in versions:
        name = ("update_xlib_%s.zip" if update_xlib else "update_%s.zip") % ver
        with zipfile.ZipFile(os.path.join(download, name), "w") as z:
            z.writestr("updated_to_%s.txt" % ver, ver + "\n")
        lines.append("%s=http://127.0.0.1:%d/download/%s" % (ver, port, name))
    with open(os.path.join(download, "update.v2.txt"), "w", newline="") as f:
        f.write("\r\n".join(lines) + "\r\n")


class Handler(http.server.SimpleHTTPRequestHandler):
    delay = 0

    def do_GET(self):
        if os.path.basename(self.path).startswith("update_"):
            time.sleep(self.delay)
        super().do_GET()


def main():
    parser = argparse.ArgumentParser(description="update server stand-in")
    parser.add_argument("--root", required=True, help="folder to lay out and serve")
    parser.add_argument("--port", type=int, default=8000)
    parser.add_argument("--update-xlib", action="store_true", help="package URLs that hold update_xlib")
    parser.add_argument("--delay", type=float, default=0, help="seconds to hold back each update package")
    parser.add_argument("--python-exe", default=os.path.join(HERE, "python", "bin", "python.exe"))
    parser.add_argument("versions", nargs="+", metavar="VERSION")
    args = parser.parse_args()

    lay_out(args.root, args.port, args.versions, args.update_xlib, args.python_exe)
    Handler.delay = args.delay
    handler = functools.partial(Handler, directory=args.root)
    with http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler) as server:
        print("serving %s on http://127.0.0.1:%d/" % (args.root, args.port), flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
