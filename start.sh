#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins of stubs/ on its PATH and everything it keeps in the fake PC
# folder, on $DISPLAY or on a new Xvfb display :99. Arguments go to the program.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/GhostSetup/bin/Debug/net48/GhostSetup.exe"
[ -f "$exe" ] || dotnet build "$here/GhostSetup/GhostSetup.csproj" -nologo -v q
export GHOST_PC="${GHOST_PC:-${TMPDIR:-/tmp}/ghost-pc}"
# The program's own work folder (Path.GetTempPath) is in the fake PC as well.
export TMPDIR="$GHOST_PC/Temp"
mkdir -p "$TMPDIR"
export PATH="$here/stubs:$PATH" MONO_IOMAP=all
# The program's own settings.ini and Desktop live in the fake PC too.
export XDG_DATA_HOME="$GHOST_PC/AppData/Local" XDG_DESKTOP_DIR="$GHOST_PC/Desktop"
mkdir -p "$XDG_DATA_HOME/GhostSetup" "$XDG_DESKTOP_DIR"
ini="$XDG_DATA_HOME/GhostSetup/settings.ini"
grep -q '^pingTarget=' "$ini" 2>/dev/null || echo "pingTarget=127.0.0.1" >> "$ini"
if [ -n "${GHOST_UPDATE_PORT:-}" ]; then
  "$here/stubs/update-site" "$GHOST_UPDATE_PORT" &
  until grep -q "^updateBase=http://127.0.0.1:$GHOST_UPDATE_PORT/" "$ini" 2>/dev/null; do sleep 1; done
fi
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
exec mono "$exe" "$@"
