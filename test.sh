#!/usr/bin/env bash
# Builds the whole solution and runs both test sets: tests/TvGameLauncher.Tests (Core and Server,
# Linux .NET) with dotnet test, and tests/TvGameLauncher.App.Tests (App code, net10.0-windows)
# published self-contained for Windows and run under Wine, in a prefix of its own.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
cd "$ROOT"
source ./run.sh

# stubs/apollo_host.py, the GameStream host of the Moonlight pairing test, runs on Debian's python3.
ensure_packages python3-cryptography
dotnet build TvGameLauncher.sln -c Release -nologo -clp:ErrorsOnly
dotnet test tests/TvGameLauncher.Tests -c Release --no-build -nologo

dotnet publish tests/TvGameLauncher.App.Tests -c Release -r "$(rid)" --self-contained -o out/app-tests -nologo -clp:ErrorsOnly
WINEPREFIX="$ROOT/.wine-tests"
prepare_wine
trap 'wineserver -k 2>/dev/null || true; [ -n "${XVFB_PID:-}" ] && kill "$XVFB_PID" || true' EXIT
wine out/app-tests/TvGameLauncher.App.Tests.exe
