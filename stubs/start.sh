#!/bin/sh
# Starts the stand-ins (stubs/portal.py serving a sample client made by make-client.sh) and
# the launcher from run/bin, with run/Profiles/gateway.ip holding this machine's address.
set -e
cd "$(dirname "$0")/.."
[ -d stubs/served ] || stubs/make-client.sh stubs/served
python3 stubs/portal.py --client stubs/served "$@" &
trap 'kill $!' EXIT
mkdir -p run/bin run/Profiles
cp bin/Release/net48/* run/bin/
hostname -I | awk '{print $1}' > run/Profiles/gateway.ip
MONO_IOMAP=all mono run/bin/WindowsFormsApplication31.exe
