#!/usr/bin/env bash
# Lays the portable folder out in a temporary folder and runs the real Tabkeep there, one check a job.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'kill -9 $(pgrep -f "$tmp") 2>/dev/null; rm -rf "$tmp"' EXIT
passed=0 failed=0
check() { # name, command...
  local name=$1; shift
  if "$@"; then echo "ok $name"; passed=$((passed + 1)); else echo "FAIL $name"; failed=$((failed + 1)); fi
}
wait_for() { # command...: polls it for about 60 s
  for _ in $(seq 120); do "$@" && return 0; sleep 0.5; done; return 1
}
"$root/stubs/portable.sh" "$tmp/out" > "$tmp/build.log" 2>&1 || { cat "$tmp/build.log"; exit 1; }
out=$tmp/out data=$tmp/data log=$tmp/data/logs/service.log
echo "$data" > "$out/data-folder.txt"

opened() { # number of open-billing lines, and the service's stdout and stderr lines in the log
  [ "$(grep -c "^open-billing stand-in: data $data\$" "$tmp/tabkeep.out")" = "$1" ] &&
    grep -qs "^billing service stand-in: data $data, pid" "$log" && grep -qs "run on stderr" "$log"
}
"$out/Tabkeep" > "$tmp/tabkeep.out" 2>&1
check "open billing" wait_for opened 1

"$out/Tabkeep" >> "$tmp/tabkeep.out" 2>&1
one_service() { wait_for opened 2 && sleep 3 && [ "$(pgrep -fc "$out/billing-service.mjs")" = 1 ]; }
check "one watchdog per folder" one_service

first=$(pgrep -f "$out/billing-service.mjs")
kill "$first"
restarted() { grep "data $data, pid" "$log" | grep -qv "pid $first\$"; }
check "keep running" wait_for restarted

cp -a "$out" "$tmp/broken"
rm "$tmp/broken/node\\node.exe"
echo "$tmp/broken-data" > "$tmp/broken/data-folder.txt"
mkdir -p "$tmp/broken-data/logs"
broken=$tmp/broken-data/logs/service.log
{ head -c 5242880 /dev/zero | tr '\0' x; echo; } > "$broken"
("$tmp/broken/Tabkeep.exe" --background > /dev/null 2>&1 &)
failures() { grep -s " Tabkeep did not start: " "$broken" | cut -d' ' -f1; }
retried() { # two failed starts, about 5 s apart
  wait_for eval '[ $(failures | wc -l) -ge 2 ]' || return 1
  local gap=$(( $(date -d "$(failures | sed -n 2p)" +%s) - $(date -d "$(failures | sed -n 1p)" +%s) ))
  [ "$gap" -ge 4 ] && [ "$gap" -le 7 ]
}
check "failed start" retried
rotated() { [ "$(stat -c %s "$broken.old")" = 5242881 ] && head -n 1 "$broken" | grep -q "Tabkeep did not start:"; }
check "log rotation" rotated

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
