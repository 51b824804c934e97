#!/bin/sh
# Lays out a sample client folder for the stand-ins: bin/AOgame.exe is stubs/GameClient.cs
# compiled and padded, the other files are zero-filled to the size floors the launcher's
# files check asks for. Usage: stubs/make-client.sh DIR
set -e
d=$1; here=$(dirname "$0")
mkdir -p "$d/bin" "$d/data/Packs" "$d/data/Bin" "$d/Profiles"
mcs -nologo -target:winexe -r:System.Windows.Forms -out:"$d/bin/AOgame.exe" "$here/GameClient.cs"
truncate -s 5M "$d/bin/AOgame.exe"
truncate -s 32K "$d/bin/Launcher.exe"; truncate -s 8K "$d/bin/HookDll.dll"
truncate -s 1M "$d/bin/protect.dll"; truncate -s 200K "$d/bin/pango.dll"
for p in Characters Creatures Items SFX Ships Spells; do truncate -s 10M "$d/data/Packs/$p.pak"; done
for p in Client Material Texts Version X_EmptyMaps; do truncate -s 100K "$d/data/Packs/$p.pak"; done
truncate -s 1M "$d/data/Packs/Interface.pak"; truncate -s 100 "$d/data/Packs/System.pak"
for p in Maps World; do truncate -s 100M "$d/data/Packs/$p.pak"; done
truncate -s 1M "$d/data/Bin/pack.bin"; truncate -s 8K "$d/data/Bin/Maps_MainMenu.bin"
for i in $(seq 1 50); do echo "map $i" > "$d/data/Bin/Maps_$i.bin"; done
echo 1.0.0 > "$d/Profiles/game.version"
