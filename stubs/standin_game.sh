#!/usr/bin/env bash
# Stand-in for an installed game: writes library_overrides.json into the daemon's data dir
# (TV_LAUNCHER_OUT, the portable data dir beside the exe) with one manual game whose launch_exe is
# Wine's own notepad.exe (a small Windows program that opens a window). The next library sync
# (`./run.sh __sync__`, or the daemon's startup sync) puts it into games_cache.json.
#   bash stubs/standin_game.sh [data dir]   then launch with `./run.sh standin-notepad`
set -euo pipefail
DATA="${1:-${TV_LAUNCHER_OUT:?data dir or TV_LAUNCHER_OUT}}"
mkdir -p "$DATA"
cat > "$DATA/library_overrides.json" <<'JSON'
{
  "manual_games": [
    { "id": "standin-notepad", "name": "Notepad", "installed": true,
      "launch_exe": { "name": "notepad.exe", "path": "C:\\windows\\notepad.exe", "working_dir": "C:\\windows" } }
  ]
}
JSON
echo "wrote $DATA/library_overrides.json"
