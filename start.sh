#!/usr/bin/env bash
# Starts the launcher here: builds, starts the server stand-in (stubs/server.py) on a free loopback
# port, runs PcLancher.exe under Mono with http_proxy pointing at it, and stops the server when the
# launcher ends. Arguments go to the launcher: ./start.sh /LANG=ja
set -e
cd "$(dirname "$0")"
dotnet build src -v q -nologo
out=src/bin/Debug/net48
log=$(mktemp)
python3 -u stubs/server.py 0 stubs/game/DemoGame --rate 512 --pad 40 > "$log" &
server=$!
trap 'kill $server; rm -f "$log"' EXIT
until grep -q listening "$log"; do sleep 0.2; done
port=$(head -1 "$log" | sed 's/.*://')
tail -f "$log" --pid=$server &
cd "$out"
http_proxy=http://127.0.0.1:$port MONO_IOMAP=all mono PcLancher.exe "$@"
