#!/usr/bin/env bash
# Stand-in for Apollo's executable (the process ApolloSidecarService starts and WindowsApolloProcessProbe
# looks for by the name "apollo"): Wine's own notepad.exe copied to <dir>/apollo/apollo.exe, a Windows
# program that stays up, plus the sidecar.enabled marker that turns the managed sidecar on.
# Its /serverinfo and web API are stubs/apollo_host.py.   Usage: stubs/apollo_exe.sh "$TV_LAUNCHER_OUT"
set -euo pipefail
dir="${1:?data or app folder of the daemon}/apollo"
notepad="$(find /usr/lib/wine /usr/lib/x86_64-linux-gnu/wine /usr/lib/aarch64-linux-gnu/wine -path '*-windows/notepad.exe' 2>/dev/null | head -1 || true)"
[ -n "$notepad" ] || { echo "Wine's notepad.exe not found" >&2; exit 1; }
mkdir -p "$dir"
cp "$notepad" "$dir/apollo.exe"
touch "$dir/sidecar.enabled"
echo "apollo.exe stand-in and sidecar.enabled in $dir"
