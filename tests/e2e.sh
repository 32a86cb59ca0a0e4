#!/usr/bin/env bash
# End-to-end check: runs each job as a user does, the Windows build through stubs/run.sh under Wine.
# bash tests/e2e.sh [--linux-only]
set -uo pipefail
exec < /dev/null
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/stubs/run.sh" out="$root/out/win-x64" tmp=$(mktemp -d) pass=0 fail=0 servers=()
export WINEPREFIX="$root/out/wineprefix" WINEDEBUG=-all WINEDLLOVERRIDES="mshtml="
cleanup() {
  kill "${servers[@]}" 2>/dev/null; bash "$run" stop
  rm -rf "$tmp" "$out/license.key"; cp "$root/src/license.json" "$out/" 2>/dev/null
}
# check NAME EXIT "PATTERN;PATTERN…" COMMAND…  (a pattern starting with ! must not appear)
check() {
  local name=$1 want=$2 patterns ok=1; IFS=';' read -ra patterns <<< "$3"; shift 3
  "$@" > "$tmp/out" 2>&1; local got=$?
  [ "$got" = "$want" ] || ok=0
  for p in "${patterns[@]}"; do
    if [[ $p == !* ]]; then grep -qF -- "${p#!}" "$tmp/out" && ok=0; else grep -qF -- "$p" "$tmp/out" || ok=0; fi
  done
  if [ $ok = 1 ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $name (exit $got)"; cat "$tmp/out"; fi
}
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
license() { printf '{ "enabled": %s, "apiUrl": "%s", "signingSecret": "s3", "allowOffline": %s, "updateUrl": "%s" }' "$@" > "$out/license.json"; }
tool() { bash "$run" "$@"; }
game_log() { sleep 1; grep -qF -- "$1" "$root/out/game.log" && echo "game: $1"; }

trap cleanup EXIT
dotnet build "$root/src" -c Release -o "$tmp/linux" > /dev/null || exit 1
linux() { dotnet "$tmp/linux/ShieldwallReflect.dll" "$@"; }
check "linux --help" 0 "Usage: ShieldwallReflect.exe" linux --help
check "linux --hwid" 0 "OS              linux;HWID" linux --hwid
check "linux bad argument" 2 "Unknown argument: --nope;--help" linux --nope
check "linux no option" 1 "only runs on Windows" linux

if [ "${1:-}" != --linux-only ]; then
  bash "$run" stop
  check "wine --hwid" 0 "OS              windows;HWID" tool --hwid
  rm "$out/license.json"
  check "no license.json" 0 "license check skipped;Player team;Done." tool
  port=$(free_port); python3 "$root/stubs/license_server.py" "$port" s3 > /dev/null 2>&1 & servers+=($!)
  license true "" false ""
  check "license unconfigured" 1 "enabled but not configured" tool
  license true "http://127.0.0.1:$port/" false ""
  check "license --key" 1 "Reason: unknown_key" tool --key abc
  check "license WAVELICENSE_KEY" 1 "Reason: unknown_key" env WAVELICENSE_KEY=abc bash "$run"
  check "license no key, saved" 1 "No license key found;Saved to license.key;Reason: unknown_key" tool <<< $'abc\ny'
  check "license license.key" 1 "!No license key found;Reason: unknown_key" tool
  rm -f "$out/license.key"
  check "license empty answer" 1 "No license key provided" tool
  license true "http://127.0.0.1:$(free_port)" false ""
  check "license offline refused" 1 "Reason: network_error" tool --key abc
  license true "http://127.0.0.1:$(free_port)" true ""
  check "license offline allowed" 0 "offline mode allowed;Done." tool --key abc
  port=$(free_port); python3 -m http.server "$port" --bind 127.0.0.1 --directory "$tmp" > /dev/null 2>&1 & servers+=($!)
  license false "" false "http://127.0.0.1:$port/update.json"
  echo '{ "version": "9.0.1", "url": "https://example.invalid/new.zip" }' > "$tmp/update.json"
  check "update newer" 0 "Update available: 1.0.0  ->  9.0.1" tool
  echo '{ "version": "1.0.0" }' > "$tmp/update.json"
  check "update same" 0 "!Update available;Done." tool
  cp "$root/src/license.json" "$out/"
  check "missing config" 1 "Config file: Z:\\nowhere.json" tool --config 'Z:\nowhere.json'
  sed 's/"valueMin": 1,/"valueMin": 900,/' "$out/config.json" > "$tmp/config.json"
  check "valueMin above valueMax" 1 "valueMin (900) is greater than valueMax (500)" tool --config "Z:$tmp/config.json"
  check "--diagnose" 0 "Super chain     ArmyTeam → TeamBase;bIsPlayerTeam  BoolProperty;Player team: ArmyTeam_0, UnitLimit = 100" tool --diagnose
  set_250() { tool --set 250 && game_log "100 -> 250"; }
  check "--set 250" 0 "UnitLimit: 100 → 250  (verified).;game: 100 -> 250" set_250
  check "--lock without number" 0 "Lock UnitLimit to (1..500;Cancelled." tool --lock
  check "interactive" 0 "(you);UnitLimit: 250 → 200  (verified).;Value must be between 1 and 500.;Unknown choice.;Done." tool <<< $'s\n200\n9999\nx\nq'

  bash "$run" stop
  lock() { # lock N: lock to 300 with the game resetting, then stop it with signal $1 to the tool or the game
    GAME_RESET_MS=300 bash "$run" --lock 300 --interval 100 > "$tmp/lock" 2>&1 & local tool_pid=$!
    for _ in $(seq 120); do grep -q 'applied=' "$tmp/lock" && break; sleep 0.5; done
    sleep 2
    if [ "$1" = INT ]; then kill -INT $tool_pid; else kill "$(cat "$root/out/game.pid")"; fi
    wait $tool_pid; local rc=$?
    cat "$tmp/lock"; grep -q -- '-> 100' "$root/out/game.log" && echo "game put it back"; return $rc
  }
  check "--lock, Ctrl+C" 0 "game put it back;Lock stopped after;!after 1 application" lock INT
  check "--lock, game exits" 0 "is no longer running;Lock stopped after" lock TERM
  bash "$run" stop
  check "no game running" 1 "StandInGame.exe is not running.;Start the game" wine "$out/ShieldwallReflect.exe" --set 5
fi
echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
