#!/usr/bin/env bash
# Builds the whole solution and runs both test sets: tests/TvGameLauncher.Tests (Core and Server,
# Linux .NET) with dotnet test, and tests/TvGameLauncher.App.Tests (App code, net10.0-windows)
# published self-contained for Windows and run under Wine, in a prefix of its own.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
cd "$ROOT"
source ./run.sh

ensure_packages
dotnet build TvGameLauncher.sln -c Release -nologo -clp:ErrorsOnly
dotnet test tests/TvGameLauncher.Tests -c Release --no-build -nologo

dotnet publish tests/TvGameLauncher.App.Tests -c Release -r "$(rid)" --self-contained -o out/app-tests -nologo -clp:ErrorsOnly
WINEPREFIX="$ROOT/.wine-tests"
started_xvfb=0
[ -z "${DISPLAY:-}" ] && [ ! -e /tmp/.X11-unix/X99 ] && started_xvfb=1
prepare_wine
trap 'wineserver -k 2>/dev/null || true; [ $started_xvfb = 1 ] && pkill -f "Xvfb :99" || true' EXIT
wine out/app-tests/TvGameLauncher.App.Tests.exe
