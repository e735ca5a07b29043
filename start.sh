#!/usr/bin/env bash
# Builds if needed, starts the account server stand-in on a free port (with any redeem codes and
# consent setting given here, e.g. ./start.sh GOLD=Gold --consent deny), runs the example host
# against it with the player's lines from standard input, and stops the server when the host ends.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -f example/bin/Debug/net48/LauncherHost.exe ] || [ ! -f stubs/AuthServer/bin/Debug/net48/AuthServer.exe ]; then
    dotnet build Launcher.slnx -nologo -v q >&2
fi
port=$((20000 + RANDOM % 20000))
while (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
    port=$((20000 + RANDOM % 20000))
done
mono stubs/AuthServer/bin/Debug/net48/AuthServer.exe "$port" "$@" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
    sleep 0.1
done
mono example/bin/Debug/net48/LauncherHost.exe "http://127.0.0.1:$port/" "${SOCIAL_NETWORK:-http://127.0.0.1:$port/social}"
