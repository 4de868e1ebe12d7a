#!/usr/bin/env bash
# Start script: builds the launcher and the stand-ins, publishes a sample client (out/publie),
# starts the server stand-in on 127.0.0.1:8470 (unless it already runs), then the launcher in
# out/lanceur with the sample MelvaVia.ini and this script's arguments. The client folder is
# out/client: while it has no maj.json, a headless update fills it first.
# Without a display it runs under xvfb-run; under Mono the launcher opens FallbackForm.
set -euo pipefail
cd "$(dirname "$0")/.."
for p in MelvaVia.csproj:lanceur stubs/Jeu/Jeu.csproj:jeu stubs/Serveur/Serveur.csproj:serveur; do
  dotnet build "${p%%:*}" -nologo -v q -o "out/${p##*:}" > /dev/null
done
cp stubs/MelvaVia.ini out/lanceur/MelvaVia.ini
mkdir -p out/publie/data/hd out/publie/System/lang/en out/publie/System/lang/fr out/client
cp out/jeu/BrisaVioRO.exe out/publie/
echo "donnees du jeu" > out/publie/data/dorrira.grf
echo "textures HD" > out/publie/data/hd/textures.grf
echo "messages" > out/publie/System/lang/en/msgstringtable.txt
echo "messages en francais" > out/publie/System/lang/fr/msgstringtable.txt
if ! (exec 3<>/dev/tcp/127.0.0.1/8470) 2>/dev/null; then
  mono out/serveur/Serveur.exe --port 8470 --maj out/publie --hd data/hd/ --sessions out/sessions.json > out/serveur.log 2>&1 &
  server=$!
  trap 'kill $server' EXIT
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8470) 2>/dev/null && break; sleep 0.2; done
fi
run=(mono out/lanceur/MelvaVia.exe)
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
if [ ! -e out/client/maj.json ] && [[ " $* " != *" --maj-sans-fenetre "* ]]; then
  echo "Client folder out/client: first update"
  "${run[@]}" --maj-sans-fenetre
fi
"${run[@]}" "$@"
