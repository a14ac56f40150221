#!/usr/bin/env bash
# Starts the updater as a user would: builds it, serves a package of the stand-in main program from the
# stand-in update server on 127.0.0.1:8080 (the address in Updater.exe.config), and runs Updater.exe in
# the install folder scratch/app, where an older copy of the main program runs and an old file lies.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
rm -rf scratch
mkdir -p scratch/package/sub scratch/server scratch/app
cc -o scratch/package/MainApp.exe stubs/MainApp.c
echo "A file of the new version." > scratch/package/sub/readme.txt
(cd scratch/package && python3 -m zipfile -c ../server/update.zip MainApp.exe sub)
echo '{"retCode":"0","url":"http://127.0.0.1:8080/update.zip"}' > scratch/server/version.json
python3 stubs/update_server.py scratch/server 8080 & server=$!
trap 'kill $server' EXIT
cp src/bin/Debug/net48/* scratch/package/MainApp.exe scratch/app/
echo "A file of the old version." > scratch/app/old.txt
cd scratch/app
./MainApp.exe &
sleep 1
if [ -n "$DISPLAY" ]; then mono Updater.exe; else xvfb-run -a mono Updater.exe; fi
ls -lR
