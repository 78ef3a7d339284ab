#!/usr/bin/env bash
# The project's commands (README): `bash run.sh test` and `bash run.sh start [project.xml]`.
# Each installs what a new machine lacks, builds, starts the stand-in serial lines
# (stubs/serial-line.sh), runs under Mono with the line shim preloaded, and stops the lines at the end.
set -eu
cd "$(dirname "$0")"
need=
command -v mono >/dev/null || need="$need mono-devel"
command -v socat >/dev/null || need="$need socat"
command -v gcc >/dev/null || need="$need gcc"
/usr/bin/python3 -c 'import pymodbus' 2>/dev/null || need="$need python3-pymodbus"
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
case "${1:-}" in
test) dotnet build -nologo tests/ModbusSerial.Tests ;;
start) dotnet build -nologo example/Host ;;
*) echo "usage: bash run.sh test | start [project.xml]" >&2; exit 2 ;;
esac
trap 'bash stubs/serial-line.sh stop' EXIT
bash stubs/serial-line.sh start
export LD_PRELOAD=$PWD/stubs/pty_modem_lines.so
if [ "$1" = test ]; then
    dotnet test --no-build tests/ModbusSerial.Tests
else
    mono example/Host/bin/Debug/net48/Host.exe "${2:-example/project.xml}"
fi
