#!/usr/bin/env bash
# Installs the Debian packages that are missing, builds, and runs the tests or an example.
#   bash run.sh test                 build both parts and run the tests
#   bash run.sh msploader            program the example download file into the bootloader stand-in
#   bash run.sh taldafen [SECONDS]   show the pump stand-in's values on the example form
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth socat"
missing=""
for p in $packages; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi

# Mono sets DTR/RTS on open; the shim lets that work on a pseudo-terminal.
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/modemlines.so stubs/modemlines.c -ldl
export MONO_IOMAP=all
shim="$root/stubs/bin/modemlines.so"

# Starts socat with a pseudo-terminal pair in $line: $line/host for the library, $line/device
# for a stand-in; everything started here is stopped on exit.
start_line() {
  line=$(mktemp -d)
  socat pty,raw,echo=0,link="$line/host" pty,raw,echo=0,link="$line/device" &
  pids="$!"
  trap 'kill $pids 2>/dev/null; rm -rf "$line"' EXIT
  for _ in $(seq 50); do [ -e "$line/device" ] && break; sleep 0.1; done
}

case "${1:-test}" in
  test)
    dotnet build tests/Tests.csproj -nologo -v q
    cd tests/bin/Debug/net48
    set +e
    LD_PRELOAD="$shim" xvfb-run -a mono xunit.console.exe Tests.dll -parallel none -noshadow | tee "$root/tests/bin/result.txt"
    set -e
    summary=$(grep -E "Total: [0-9]+" "$root/tests/bin/result.txt" | tail -n 1)
    total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
    failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
    errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
    skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
    [ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
    echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
    [ "$((failed + errors))" = 0 ] && [ "$total" -gt 0 ]
    ;;
  msploader)
    dotnet build examples/MSPLoaderExample/MSPLoaderExample.csproj -nologo -v q
    dotnet build stubs/BootloaderStub/BootloaderStub.csproj -nologo -v q
    start_line
    LD_PRELOAD="$shim" mono stubs/BootloaderStub/bin/Debug/net48/BootloaderStub.exe "$line/device" 1.61 F149 &
    pids="$pids $!"
    sleep 1
    cd examples/MSPLoaderExample/bin/Debug/net48
    LD_PRELOAD="$shim" mono MSPLoaderExample.exe "$line/host" firmware.dwn | grep -v "^Cmd is"
    ;;
  taldafen)
    dotnet build examples/TaldaFenExample/TaldaFenExample.csproj -nologo -v q
    dotnet build stubs/PumpStub/PumpStub.csproj -nologo -v q
    start_line
    LD_PRELOAD="$shim" mono stubs/PumpStub/bin/Debug/net48/PumpStub.exe "$line/device" 001 309=000820 310=000250 902=001500 &
    pids="$pids $!"
    sleep 1
    display=""; [ -n "${DISPLAY:-}" ] || display="xvfb-run -a"
    LD_PRELOAD="$shim" $display mono examples/TaldaFenExample/bin/Debug/net48/TaldaFenExample.exe "$line/host" 001 ${2:-}
    ;;
  *)
    sed -n '2,5p' "$0"; exit 2
    ;;
esac
