#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds it and the stand-in game, runs the stand-in
# update server in the background (ended when the launcher exits), puts stubs/ first on PATH for
# the stand-in explorer.exe and runs the launcher with mono. Arguments go on to the launcher.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
[ stubs/sunucu/dosyalar/Oyun.exe -nt stubs/oyun.cs ] ||
    mcs -nologo -target:winexe -r:System.Windows.Forms.dll -r:System.Drawing.dll -out:stubs/sunucu/dosyalar/Oyun.exe stubs/oyun.cs
python3 stubs/sunucu.py &
sunucu=$!
trap 'kill $sunucu' EXIT
export PATH="$PWD/stubs:$PATH"
x=()
[ -n "$DISPLAY" ] || x=(xvfb-run -a)
"${x[@]}" mono src/bin/Debug/net48/Baslatici.exe "$@"
