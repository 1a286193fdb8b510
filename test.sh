#!/usr/bin/env bash
# Builds everything (build.sh) and runs the tests under Mono with xunit's console runner,
# inside xvfb-run because some tests open windows. Closes with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
bash build.sh || exit 1
# As root: the HTTPS stand-ins behind the program's fixed URLs (uploads.example, shop-profiles.example).
if [ "$(id -u)" -eq 0 ]; then
  bash stubs/https-up.sh start || exit 1
  trap 'bash stubs/https-up.sh stop' EXIT
fi
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=tests/RoShopWatcher.Client.Tests/bin/Debug/net48
log=$(mktemp)
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x1024x24" mono --debug "$runner" "$out/RoShopWatcher.Client.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
line=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
rm -f "$log"
if [ -z "$line" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
