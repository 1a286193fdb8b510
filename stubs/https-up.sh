#!/usr/bin/env bash
# Brings up the stand-ins of the upload server and the profile server (https_standin.py) after
# https-setup.sh, in the background, and waits until they answer; "stop" ends the one it started.
# Run as root. Usage: stubs/https-up.sh start [DATA_DIR [PROFILE_FILE]] | stop
# The defaults, stubs/build/https/data and stubs/build/https/profile.json, are what the tests use.
set -euo pipefail
data=$(realpath -m "${2:-$(dirname "$0")/build/https/data}")
profile=$(realpath -m "${3:-$(dirname "$0")/build/https/profile.json}")
cd "$(dirname "$0")"
pidfile=build/https/standin.pid
case "${1:-}" in
  start)
    bash https-setup.sh
    if [ -s "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
      echo "https-up.sh: already running (pid $(cat "$pidfile"))" >&2; exit 1
    fi
    mkdir -p "$data"
    python3 https_standin.py --data "$data" --profile-file "$profile" >build/https/standin.log 2>&1 &
    echo $! >"$pidfile"
    for _ in $(seq 1 50); do
      kill -0 "$(cat "$pidfile")" 2>/dev/null || { cat build/https/standin.log >&2; rm -f "$pidfile"; exit 1; }
      # Any HTTP answer over a verified TLS connection (here a 404) means it is up and trusted.
      if python3 -c 'import urllib.request as u, urllib.error as e
try: u.urlopen("https://uploads.example/", timeout=2)
except e.HTTPError: pass' 2>/dev/null; then exit 0; fi
      sleep 0.2
    done
    echo "https-up.sh: the stand-in does not answer (build/https/standin.log)" >&2; exit 1;;
  stop)
    if [ -s "$pidfile" ]; then kill "$(cat "$pidfile")" 2>/dev/null || true; rm -f "$pidfile"; fi;;
  *) echo "usage: $0 start [DATA_DIR [PROFILE_FILE]] | stop" >&2; exit 2;;
esac
