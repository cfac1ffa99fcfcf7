#!/usr/bin/env python3
"""Stand-in for the Steam client's steam:// URI handler (e.g. steam://settings/controller).

On Windows a steam:// URI opened through ShellExecute runs the command registered under
HKCR\\steam\\shell\\open\\command, and Steam shows the page the URI names. Here that command runs
this script (Wine starts Linux programs), which keeps what Steam would: every URI it was handed,
in order, in <WINEPREFIX>/steam-stand-in/opened_uris.log, and the page now shown in current_page.

    python3 stubs/steam_uri.py --register      # registers the handler in $WINEPREFIX (default ./.wine)
    cat .wine/steam-stand-in/opened_uris.log   # after POST /api/overlay-conflicts/open-steam-controller-settings
"""
import os
import subprocess
import sys
import time

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PREFIX = os.environ.get("WINEPREFIX") or os.path.join(ROOT, ".wine")
STATE = os.path.join(PREFIX, "steam-stand-in")


def win_path(path):
    return "Z:" + path.replace("/", "\\")


def register():
    env = dict(os.environ, WINEPREFIX=PREFIX, WINEDEBUG="-all")
    # Wine runs on the display run.sh gives the daemon (Xvfb :99 when none is set), so the wineserver
    # that stays up a few seconds after this serves a daemon started next.
    env["DISPLAY"] = subprocess.run(["bash", "-c", 'source ./run.sh && prepare_wine && echo "$DISPLAY"'], cwd=ROOT, env=env,
                                    check=True, stdout=subprocess.PIPE, text=True).stdout.strip()
    command = f'"{win_path(os.path.realpath(sys.executable))}" "{os.path.abspath(__file__)}" "%1"'
    for args in (["HKCR\\steam", "/ve", "/d", "URL:steam protocol"],
                 ["HKCR\\steam", "/v", "URL Protocol", "/d", ""],
                 ["HKCR\\steam\\shell\\open\\command", "/ve", "/d", command]):
        subprocess.run(["wine", "reg", "add", *args, "/f"], env=env, check=True, stdout=subprocess.DEVNULL)
    print(f"steam:// handler registered in {PREFIX}")


def open_uri(uri):
    if not uri.lower().startswith("steam://"):
        sys.exit(f"not a steam:// URI: {uri!r}")
    os.makedirs(STATE, exist_ok=True)
    with open(os.path.join(STATE, "opened_uris.log"), "a", encoding="utf-8") as log:
        log.write(f"{time.strftime('%Y-%m-%dT%H:%M:%S')} {uri}\n")
    with open(os.path.join(STATE, "current_page"), "w", encoding="utf-8") as page:
        page.write(uri[len("steam://"):].strip("/") + "\n")


if __name__ == "__main__":
    if sys.argv[1:] == ["--register"]:
        register()
    elif len(sys.argv) == 2:
        open_uri(sys.argv[1])
    else:
        sys.exit(__doc__)
