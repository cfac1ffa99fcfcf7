#!/usr/bin/env bash
# Starts TvGameLauncher.exe under Wine (the stand-in for Windows) on Xvfb.
#   ./run.sh --daemon        runs the daemon (no arguments does the same)
#   ./run.sh --status        any other argument list is a CLI call to the running daemon
# The App is published self-contained once (again when a source changed) into TV_LAUNCHER_OUT
# (default ~/.cache/tvgamelauncher/<rid>; outside the checkout, since an exe within a few levels of
# TvGameLauncher.sln runs in the code's dev mode with its data at the repo root), with portable.flag
# beside the exe, so the data (config.json, launcher.log…) stays beside it.
# TV_LAUNCHER_PORTABLE=0 leaves portable mode off; WINEPREFIX defaults to .wine in the checkout.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
cd "$ROOT"

# Installs Wine and Xvfb when missing, and any Debian package named in the arguments that is missing.
ensure_packages() {
    local missing=() pkg
    for pkg in "$@"; do dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg"); done
    command -v wine >/dev/null || missing+=(wine wine64)
    command -v Xvfb >/dev/null || missing+=(xvfb xauth)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

rid() { [ "$(uname -m)" = "aarch64" ] && echo win-arm64 || echo win-x64; }

# Publishes PROJECT into OUT when OUT has no EXE or a source file is newer than it.
publish_if_stale() {
    local project="$1" out="$2" exe="$3"
    if [ ! -f "$out/$exe" ] || [ -n "$(find src tests -newer "$out/$exe" \( -name '*.cs' -o -name '*.csproj' -o -name '*.json' \) -not -path '*/bin/*' -not -path '*/obj/*' -print -quit)" ]; then
        dotnet publish "$project" -c Release -r "$(rid)" --self-contained -o "$out" -v quiet -nologo -clp:ErrorsOnly >&2
    fi
}

# Wine setup: prefix, font replacements (Wine has no Segoe UI / Microsoft Sans Serif), display.
prepare_wine() {
    export WINEPREFIX="${WINEPREFIX:-$ROOT/.wine}" WINEDEBUG="${WINEDEBUG:--all}"
    if [ ! -f "$WINEPREFIX/.fonts-registered" ]; then
        mkdir -p "$WINEPREFIX"
        local reg; reg="$(mktemp --suffix=.reg)"
        cat > "$reg" <<'REG'
REGEDIT4

[HKEY_CURRENT_USER\Software\Wine\Fonts\Replacements]
"Microsoft Sans Serif"="Liberation Sans"
"Segoe UI"="Liberation Sans"
"Segoe UI Semibold"="Liberation Sans"
"Segoe UI Symbol"="Liberation Sans"
"Consolas"="Liberation Mono"
REG
        wine regedit "$reg" >/dev/null 2>&1
        wineserver -w
        rm -f "$reg"
        touch "$WINEPREFIX/.fonts-registered"
    fi
    # TV_LAUNCHER_WINE_DESKTOP=WxH (e.g. 1920x1080) runs the prefix in a Wine virtual desktop: Wine
    # then stacks the windows in their Win32 order and shows a taskbar, as Windows does. Bare Xvfb
    # has no window manager, so there the window mapped last stays on top whatever that order is.
    # A change applies when no Wine process of the prefix runs (it waits for them to end).
    local want="${TV_LAUNCHER_WINE_DESKTOP:-}" marker="$WINEPREFIX/.wine-desktop"
    if [ "$want" != "$(cat "$marker" 2>/dev/null || true)" ]; then
        if [ -n "$want" ]; then
            wine reg add 'HKCU\Software\Wine\Explorer\Desktops' /v Default /d "$want" /f >/dev/null 2>&1
            wine reg add 'HKCU\Software\Wine\Explorer' /v Desktop /d Default /f >/dev/null 2>&1
        else
            wine reg delete 'HKCU\Software\Wine\Explorer' /v Desktop /f >/dev/null 2>&1 || true
        fi
        wineserver -w
        echo "$want" > "$marker"
    fi
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        # A socket left by an Xvfb that was killed (its lock names a process that is gone) is stale.
        if [ ! -e /tmp/.X11-unix/X99 ] || ! kill -0 "$(tr -d ' ' < /tmp/.X99-lock 2>/dev/null)" 2>/dev/null; then
            rm -f /tmp/.X11-unix/X99 /tmp/.X99-lock
            Xvfb :99 -screen 0 1920x1080x24 >/dev/null 2>&1 &
            XVFB_PID=$!
            for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
        fi
    fi
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
    ensure_packages
    OUT="${TV_LAUNCHER_OUT:-${XDG_CACHE_HOME:-$HOME/.cache}/tvgamelauncher/$(rid)}"
    publish_if_stale src/TvGameLauncher.App "$OUT" TvGameLauncher.exe
    if [ "${TV_LAUNCHER_PORTABLE:-1}" = "0" ]; then rm -f "$OUT/portable.flag"; else touch "$OUT/portable.flag"; fi
    prepare_wine
    exec wine "$OUT/TvGameLauncher.exe" "$@"
fi
