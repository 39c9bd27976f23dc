#!/usr/bin/env bash
# Stand-in for Windows on x86-64 Linux: publishes the tray program for win-x64 (self-contained), prepares a
# Wine prefix, points the program's settings at the cloud stand-in and starts it on a virtual display.
# Start the cloud stand-in first: dotnet run --project stubs/CloudStub
#   SERVER   the cloud address written into a new settings.json (http://127.0.0.1:5080)
#   DISPLAY  an X display to use; without one, Xvfb is started on :99
set -euo pipefail
cd "$(dirname "$0")/.."
server=${SERVER:-http://127.0.0.1:5080}
out=${OUT:-/tmp/pritetro-win}
export WINEPREFIX=${WINEPREFIX:-$HOME/.wine-pritetro} WINEDEBUG=${WINEDEBUG:--all} WINEDLLOVERRIDES=${WINEDLLOVERRIDES:-winemenubuilder.exe=d}
# Under Wine the runtime's double-mapped (W^X) code memory ends in "Internal CLR error" in a finalizer.
export DOTNET_EnableWriteXorExecute=0

export PATH="/usr/lib/wine:$PATH"    # Debian keeps wine64 and wineserver here
if ! command -v wine64 >/dev/null || ! command -v Xvfb >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wine64 xvfb
fi

dotnet publish PriteTro.App -c Release -r win-x64 --self-contained -o "$out" -nologo -v quiet

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x900x24 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 2
fi

if [ ! -d "$WINEPREFIX/drive_c/windows" ]; then
    wine64 wineboot -i >/dev/null 2>&1
    wineserver -w
fi
# Named fonts (Segoe UI) fall back to these; without any, Windows Forms fails to make a font.
cp -n /usr/share/wine/fonts/*.ttf "$WINEPREFIX/drive_c/windows/Fonts/" 2>/dev/null || true

home="$WINEPREFIX/drive_c/users/$(whoami)/AppData/Local/IXVERIO Cloud Sync"
mkdir -p "$home"
[ -f "$home/settings.json" ] || printf '{ "Server": "%s" }\n' "$server" >"$home/settings.json"

exec wine64 "$out/PriteTroApp.exe" "$@"
