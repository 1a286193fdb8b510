#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests, and puts the stand-ins that the
# program loads at run time next to RoShopWatcher.Client.exe and next to the test assembly.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/RoShopWatcher.Client.csproj -nologo -v q
dotnet build tests/RoShopWatcher.Client.Tests/RoShopWatcher.Client.Tests.csproj -nologo -v q
if [ -f stubs/Makefile ]; then
  make -s -C stubs
  for out in src/bin/Debug/net48 tests/RoShopWatcher.Client.Tests/bin/Debug/net48; do
    cp stubs/build/lib/*.so "$out"/ 2>/dev/null || true
    # Mono's own config sends every kernel32.dll import to its internal library; this sends them
    # to libkernel32.so.
    config=$out/RoShopWatcher.Client.exe.config
    [ -f "$config" ] || printf '<configuration>\n</configuration>\n' > "$config"
    grep -q 'dllmap dll="i:kernel32.dll"' "$config" || sed -i 's|</configuration>|  <dllmap dll="i:kernel32.dll" target="kernel32" os="!windows" />\n</configuration>|' "$config"
  done
fi
if [ -f stubs/build/PresentationCore.dll ]; then
  for out in src/bin/Debug/net48 tests/RoShopWatcher.Client.Tests/bin/Debug/net48; do cp stubs/build/PresentationCore.dll "$out"/; done
fi
