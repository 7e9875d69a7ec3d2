#!/usr/bin/env bash
# Lays out the Steam and game stand-ins in FOLDER (Steam/ and Library/) and points Mono's registry
# (HKCU Software\Valve\Steam SteamPath) at "Steam", a path relative to FOLDER: start the launcher from FOLDER.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1" && cd "$1"
mkdir -p Steam/steamapps Library/steamapps/common/Valheim
cp "$here/steam.exe" Steam/steam.exe
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n\t"1"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' \
  "$PWD/Steam" "$PWD/Library" > Steam/steamapps/libraryfolders.vdf
printf '"AppState"\n{\n\t"appid"\t\t"892970"\n\t"installdir"\t\t"Valheim"\n}\n' > Library/steamapps/appmanifest_892970.acf
gcc -O2 -o Library/steamapps/common/Valheim/valheim.exe "$here/valheim.c"
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", "Steam");' >/dev/null
