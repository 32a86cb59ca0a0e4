#!/usr/bin/env bash
# Start command: runs the tool's Windows build under Wine against the stand-in game (StandInGame.c).
#   bash stubs/run.sh [tool options]   builds what is missing, starts the stand-in unless it runs, runs the tool
#   bash stubs/run.sh stop             stops the stand-in and the wineserver
# GAME_RESET_MS=N makes a newly started stand-in put its values back every N ms.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
out="$root/out"
exe="$out/win-x64/ShieldwallReflect.exe"
export WINEPREFIX="${WINEPREFIX:-$out/wineprefix}" WINEDEBUG=-all
# The runtime's IL-only assemblies need Wine's mscoree, so it is disabled only while the prefix is made.
export WINEDLLOVERRIDES="mshtml="

if [ "${1:-}" = stop ]; then
  [ -f "$out/game.pid" ] && kill "$(cat "$out/game.pid")" 2>/dev/null || true
  rm -f "$out/game.pid"
  wineserver -k 2>/dev/null || true
  exit 0
fi

mkdir -p "$out"
if [ ! -f "$exe" ] || [ -n "$(find "$root/src" -newer "$exe" -type f | head -1)" ]; then
  dotnet publish "$root/src/ShieldwallReflect.csproj" -c Release -r win-x64 --self-contained -o "$out/win-x64" >&2
  touch "$exe"
fi
if [ ! -f "$out/StandInGame.exe" ] || [ "$root/stubs/StandInGame.c" -nt "$out/StandInGame.exe" ]; then
  x86_64-w64-mingw32-gcc -O2 -o "$out/StandInGame.exe" "$root/stubs/StandInGame.c"
fi
[ -d "$WINEPREFIX" ] || WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i 2>/dev/null

if ! { [ -f "$out/game.pid" ] && kill -0 "$(cat "$out/game.pid")" 2>/dev/null; }; then
  wine "$out/StandInGame.exe" ${GAME_RESET_MS:-} > "$out/game.log" 2>&1 &
  echo $! > "$out/game.pid"
  for _ in $(seq 120); do grep -q '^gNamesOffset' "$out/game.log" && break; sleep 0.5; done
fi
objects=$(sed -n 's/^gObjectsOffset \(0x[0-9A-F]*\).*/\1/p' "$out/game.log")
names=$(sed -n 's/^gNamesOffset \(0x[0-9A-F]*\).*/\1/p' "$out/game.log")
sed -i -e "s/\"gObjectsOffset\": \"[^\"]*\"/\"gObjectsOffset\": \"$objects\"/" \
  -e "s/\"gNamesOffset\": \"[^\"]*\"/\"gNamesOffset\": \"$names\"/" "$out/win-x64/config.json"
exec wine "$exe" "$@"
