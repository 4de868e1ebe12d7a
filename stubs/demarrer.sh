#!/usr/bin/env bash
# Start script: builds the launcher and the game stand-in, puts the stand-in in the sample
# client folder (out/client) and starts the launcher with this script's arguments.
# Without a display it runs under xvfb-run; under Mono the launcher opens FallbackForm.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MelvaVia.csproj -nologo -v q -o out/lanceur
dotnet build stubs/Jeu/Jeu.csproj -nologo -v q -o out/jeu
cp stubs/MelvaVia.ini out/lanceur/MelvaVia.ini
mkdir -p out/client
cp out/jeu/BrisaVioRO.exe out/client/
run=(mono out/lanceur/MelvaVia.exe "$@")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
exec "${run[@]}"
