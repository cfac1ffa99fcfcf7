#!/usr/bin/env bash
# Stand-in for the game launchers' installs on a user's PC (Steam, Epic Games Launcher, GOG Galaxy):
# writes into the Wine prefix the registry values and files the library scanners read, the input
# a real PC would have. The launchers themselves are not rebuilt.
#   Steam: HKCU\Software\Valve\Steam SteamPath/SteamExe and the steam:// handler, the Steam folder
#          with steamapps\libraryfolders.vdf naming it and a second library C:\SteamLibrary, one
#          appmanifest_*.acf in each, their steamapps\common\<installdir> folders, and
#          userdata\<id>\config\localconfig.vdf with play time.
#   Epic:  HKLM\SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher AppDataPath and one .item
#          manifest under C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests with its folder.
#   GOG:   HKLM\SOFTWARE\WOW6432Node\GOG.com\Games\<id> (gameName, path, exe, workingDir) with the
#          game folder and exe, and the Galaxy database (GameTimes, LastPlayedDates) in
#          C:\ProgramData\GOG.com\Galaxy\storage\galaxy-2.0.db.
# Usage: stubs/fake_game_install.sh   (WINEPREFIX defaults to .wine in the checkout, as run.sh's)
# Running it again rewrites the same install.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export WINEPREFIX="${WINEPREFIX:-$ROOT/.wine}" WINEDEBUG="${WINEDEBUG:--all}"
# Wine runs on the display run.sh gives the daemon (Xvfb :99 when none is set), so the wineserver
# that stays up a few seconds after this serves a daemon started next.
export DISPLAY="$(cd "$ROOT" && bash -c 'source ./run.sh && prepare_wine && echo "$DISPLAY"')"
[ -f "$WINEPREFIX/system.reg" ] || { wineboot -i >/dev/null 2>&1; wineserver -w; }
C="$WINEPREFIX/drive_c"

# Steam: the client folder is the first library, C:\SteamLibrary a second one.
STEAM="$C/Program Files (x86)/Steam"
mkdir -p "$STEAM/steamapps/common/Team Fortress 2" "$C/SteamLibrary/steamapps/common/Portal 2" \
    "$STEAM/userdata/12345678/config"
cat > "$STEAM/steamapps/libraryfolders.vdf" <<'VDF'
"libraryfolders"
{
	"0"
	{
		"path"		"C:\\Program Files (x86)\\Steam"
		"apps"
		{
			"440"		"0"
		}
	}
	"1"
	{
		"path"		"C:\\SteamLibrary"
		"apps"
		{
			"620"		"0"
		}
	}
}
VDF
acf() { # dir appid name installdir lastplayed
    cat > "$1/steamapps/appmanifest_$2.acf" <<ACF
"AppState"
{
	"appid"		"$2"
	"Universe"		"1"
	"name"		"$3"
	"StateFlags"		"4"
	"installdir"		"$4"
	"LastUpdated"		"1718000000"
	"LastPlayed"		"$5"
}
ACF
}
acf "$STEAM" 440 "Team Fortress 2" "Team Fortress 2" 1718100000
acf "$C/SteamLibrary" 620 "Portal 2" "Portal 2" 1719200000
cat > "$STEAM/userdata/12345678/config/localconfig.vdf" <<'VDF'
"UserLocalConfigStore"
{
	"Software"
	{
		"Valve"
		{
			"Steam"
			{
				"apps"
				{
					"620"
					{
						"LastPlayed"		"1719300000"
						"Playtime"		"754"
					}
				}
			}
		}
	}
}
VDF

# Epic: one install manifest.
EPIC_DATA="$C/ProgramData/Epic/EpicGamesLauncher/Data"
mkdir -p "$EPIC_DATA/Manifests" "$C/Program Files/Epic Games/Celeste"
cat > "$EPIC_DATA/Manifests/5D8B2F8A4C1E4F0B9A7D6C3B2A1F0E9D.item" <<'JSON'
{
	"FormatVersion": 0,
	"bIsIncompleteInstall": false,
	"LaunchExecutable": "Celeste.exe",
	"DisplayName": "Celeste",
	"InstallLocation": "C:\\Program Files\\Epic Games\\Celeste",
	"AppName": "Salt",
	"CatalogNamespace": "ee7f5f1c5fbe4d7f8c9f3e5e6f0d4b2a",
	"CatalogItemId": "b671fbc7be424e888c9346a9a6d3d9db",
	"AppCategories": ["public", "games", "applications"],
	"bIsApplication": true
}
JSON

# GOG: the registry entry every GOG installer writes, a game folder with its exe (Wine's notepad,
# so a launch opens a window) and the Galaxy database with play time.
GOG_ID=1207658924
GOG_DIR="$C/GOG Games/Unreal Tournament GOTY"
mkdir -p "$GOG_DIR/System" "$C/ProgramData/GOG.com/Galaxy/storage"
cp "$C/windows/system32/notepad.exe" "$GOG_DIR/System/UnrealTournament.exe"
python3 - "$C/ProgramData/GOG.com/Galaxy/storage/galaxy-2.0.db" "$GOG_ID" <<'PY'
import sqlite3, sys
db = sqlite3.connect(sys.argv[1])
db.executescript("""
DROP TABLE IF EXISTS GameTimes; DROP TABLE IF EXISTS LastPlayedDates;
CREATE TABLE GameTimes (userId INTEGER, releaseKey TEXT, minutesInGame INTEGER);
CREATE TABLE LastPlayedDates (userId INTEGER, gameReleaseKey TEXT, lastPlayedDate TEXT);
""")
key = "gog_" + sys.argv[2]
db.execute("INSERT INTO GameTimes VALUES (1, ?, 95)", (key,))
db.execute("INSERT INTO LastPlayedDates VALUES (1, ?, '2024-05-01 18:30:00')", (key,))
db.commit()
PY

reg="$(mktemp --suffix=.reg)"
cat > "$reg" <<REG
REGEDIT4

[HKEY_CURRENT_USER\\Software\\Valve\\Steam]
"SteamPath"="c:/program files (x86)/steam"
"SteamExe"="c:/program files (x86)/steam/steam.exe"

[HKEY_CURRENT_USER\\Software\\Classes\\steam\\shell\\open\\command]
@="\\"C:\\\\Program Files (x86)\\\\Steam\\\\steam.exe\\" -- \\"%1\\""

[HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Epic Games\\EpicGamesLauncher]
"AppDataPath"="C:\\\\ProgramData\\\\Epic\\\\EpicGamesLauncher\\\\Data\\\\"

[HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\GOG.com\\Games\\$GOG_ID]
"gameID"="$GOG_ID"
"gameName"="Unreal Tournament GOTY"
"path"="C:\\\\GOG Games\\\\Unreal Tournament GOTY"
"exe"="C:\\\\GOG Games\\\\Unreal Tournament GOTY\\\\System\\\\UnrealTournament.exe"
"workingDir"="C:\\\\GOG Games\\\\Unreal Tournament GOTY\\\\System"
"launchParam"=""
"dependsOn"=""
REG
wine regedit "$reg" >/dev/null 2>&1
rm -f "$reg"
echo "fake install written to $WINEPREFIX: steam-440, steam-620, epic-Salt, gog-$GOG_ID"
