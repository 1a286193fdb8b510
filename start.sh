#!/usr/bin/env bash
# Sets up and starts everything a measurement needs, with the stand-ins of stubs/, then the
# program. Run as root (it runs ./build.sh first):
#   ./start.sh            the main window, as an ordinary user (default "roshop", made if missing)
#   ./start.sh --wizard   the wizard (--memory-profile-wizard), as root
# Ctrl-C, or the program's window closing, ends everything it started.
# Environment: ROSHOP_USER (the user), RO_WORLD and RO_MAP (the client stand-in's world, one of
# ReadOnlyMemory.Worlds, and first map), PKTMON_STANDIN_DIR (the pktmon stand-in's state).
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
  "") mode=main ;;
  --wizard) mode=wizard ;;
  *) echo "usage: $0 [--wizard]" >&2; exit 2 ;;
esac
[ "$(id -u)" -eq 0 ] || { echo "start.sh: run as root" >&2; exit 1; }
user=${ROSHOP_USER:-roshop}
world=${RO_WORLD:-Breidablik}
map=${RO_MAP:-prontera}
state=${PKTMON_STANDIN_DIR:-/tmp/pktmon-standin}
work=/var/tmp/roshopwatcher-start
build=src/bin/Debug/net48

# build.sh also builds the stand-ins and puts the Windows API replacements beside the exe.
bash build.sh >/dev/null
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
home=$(getent passwd "$user" | cut -d: -f6)
# The program keeps profiles/ beside its exe, so it runs from a folder its user can write.
app=$home/RoShopWatcher
game=$home/Ragexe
runs=$home/.local/share/RoShopWatcher/captures/pktmon_memory_runs
mkdir -p "$app/System32" "$game" "$work"
find "$build" -maxdepth 1 -type f -exec cp {} "$app"/ \;
install -m 0755 stubs/pktmon "$app/System32/pktmon.exe"
cp stubs/build/Ragexe.exe "$game"/
chown -R "$user:" "$app" "$game"
install -d -o "$user" -g "$user" -m 0755 "$state"
setcap cap_net_raw,cap_net_admin=eip "$(command -v tcpdump)"

pids=() watcher="" xvfb="" https=""
cleanup() {
  trap - EXIT INT TERM
  [ -z "$watcher" ] || kill "$watcher" 2>/dev/null || true
  for pid in "${pids[@]}"; do kill -TERM -- "-$pid" 2>/dev/null || true; done
  # A capture left running by a killed helper: its tcpdump runs in a session of its own.
  if [ -f "$state/logger" ]; then PKTMON_STANDIN_DIR=$state "$app/System32/pktmon.exe" stop >/dev/null 2>&1 || true; fi
  [ -z "$https" ] || bash stubs/https-up.sh stop || true
  [ -z "$xvfb" ] || kill "$xvfb" 2>/dev/null || true
}
trap cleanup EXIT
trap 'exit 130' INT TERM

# Each started program leads a process group of its own, which cleanup ends as a whole.
background() {
  local log=$1; shift
  setsid "$@" >"$work/$log.log" 2>&1 </dev/null &
  pids+=($!)
}

if [ -n "${DISPLAY:-}" ]; then
  display=$DISPLAY
  if command -v xhost >/dev/null; then xhost "+SI:localuser:$user" >/dev/null || true; fi
else
  n=99
  while [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
  display=:$n
  Xvfb "$display" -screen 0 1280x1024x24 -nolisten tcp >"$work/xvfb.log" 2>&1 &
  xvfb=$!
  for _ in $(seq 1 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
fi
as_user=(setpriv --reuid="$user" --regid="$user" --init-groups env -i HOME="$home" USER="$user" LOGNAME="$user"
  PATH=/usr/local/bin:/usr/bin:/bin LANG=C.UTF-8 DISPLAY="$display" PKTMON_STANDIN_DIR="$state")

if ss -Hltn "sport = :5121" | grep -q .; then echo "start.sh: port 5121 is taken already" >&2; exit 1; fi
background mapserver "${as_user[@]}" python3 stubs/mapserver.py --port 5121
for _ in $(seq 1 50); do ss -Hltn "sport = :5121" | grep -q . && break; sleep 0.1; done
ss -Hltn "sport = :5121" | grep -q . || { cat "$work/mapserver.log" >&2; exit 1; }
background ragexe "${as_user[@]}" "$game/Ragexe.exe" "$world" 127.0.0.1 5121 "$map"
if [ "$mode" = main ]; then
  "$game/Ragexe.exe" --profile >"$work/profile.json"
  bash stubs/https-up.sh start "$work/https-data" "$work/profile.json"
  https=1
  # The helper runs pktmon as System32/pktmon.exe from its session folder (Mono gives no Windows
  # folder, so the path is relative), so each new session folder gets the stand-in at once.
  while :; do
    for dir in "$runs"/*/; do
      [ -d "$dir" ] && [ ! -e "$dir/System32/pktmon.exe" ] || continue
      # mkdir, not install -d: a session folder removed meanwhile must not come back.
      mkdir "$dir/System32" 2>/dev/null && chown "$user:" "$dir/System32" \
        && install -o "$user" -g "$user" -m 0755 stubs/pktmon "$dir/System32/pktmon.exe" 2>/dev/null || true
    done
    sleep 0.1
  done &
  watcher=$!
fi

echo "start.sh: $mode on DISPLAY=$display; user $user; program in $app; client $world/$map;" \
  "logs (and the upload stand-in's data, https-data/) in $work"
if [ "$mode" = main ]; then
  background main "${as_user[@]}" bash -c 'cd "$1" && exec mono RoShopWatcher.Client.exe' - "$app"
else
  background wizard env DISPLAY="$display" PKTMON_STANDIN_DIR="$state" \
    bash -c 'cd "$1" && exec mono RoShopWatcher.Client.exe --memory-profile-wizard' - "$app"
fi
wait "${pids[-1]}" || true
