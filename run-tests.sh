#!/usr/bin/env bash
# Installs what a new machine lacks (Mono, libgdiplus, Xvfb, the PowerShell tool), builds the
# program and its tests, and runs the tests under Mono on an Xvfb display.
set -eu
cd "$(dirname "$0")"
need=""
for p in mono-devel libgdiplus xvfb xauth; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
pwsh_dir=${GHOST_PWSH_DIR:-/opt/ghost-tools/pwsh}
[ -x "$pwsh_dir/pwsh" ] || dotnet tool install --tool-path "$pwsh_dir" PowerShell --version 7.6.10
dotnet build tests/GhostSetup.Tests.csproj -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null || true' EXIT
  export DISPLAY=:97
  sleep 1
fi
export PATH="$PWD/stubs:$PATH"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/GhostSetup.Tests.dll "$@"
