#!/usr/bin/env bash
# Builds, starts the game-server stand-in (stubs/GameServer) on the address in the settings file, then
# runs the example, which reads posts from standard input. The server's log goes to gameserver.log.
set -e
cd "$(dirname "$0")"
dotnet build example/Example.csproj -nologo -v q
dotnet build stubs/GameServer/GameServer.csproj -nologo -v q
log=stubs/GameServer/bin/gameserver.log
stubs/GameServer/bin/Debug/net10.0/GameServer Resources/AppEnvironmentSettings.json > "$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
# A server that ends before it listens: its log says why.
until grep -q Listening "$log"; do
    kill -0 $server 2>/dev/null || { cat "$log"; exit 1; }
    sleep 0.2
done
dotnet example/bin/Debug/net10.0/Example.dll
