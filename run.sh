#!/usr/bin/env bash
# The project's command (README): `bash run.sh test`. It installs what a new machine lacks and
# builds the driver with its stand-ins.
set -eu
cd "$(dirname "$0")"
need=
command -v mono >/dev/null || need="$need mono-devel"
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
case "${1:-}" in
test) dotnet build -nologo src ;;
*) echo "usage: bash run.sh test" >&2; exit 2 ;;
esac
