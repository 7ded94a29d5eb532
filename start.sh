#!/usr/bin/env bash
# Starts the program as a user would, against the stand-ins in stubs/ (see README):
# builds, lays out run/install from the build output, points ServerHost at the update-server stand-in,
# starts zensalio.exe on $DISPLAY and serves run/server in the foreground (Ctrl+C ends the server).
#   bash start.sh [VERSION ...]   the versions the server offers (default 3.0.0); extra server options go first, e.g. --update-xlib
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8000}
dotnet build stubs/python && dotnet build src
mkdir -p run/install
cp src/bin/Debug/* run/install/
sed -i "s#<value>https://updates.example</value>#<value>http://127.0.0.1:$port</value>#" run/install/zensalio.exe.config
python3 stubs/update_server.py --root run/server --port "$port" "${@:-3.0.0}" &
server=$!
trap 'kill $server' EXIT INT TERM
sleep 1
(cd run/install && mono zensalio.exe &)
wait $server
