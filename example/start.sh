#!/bin/bash
# The start, run inside the private network (stubs/Freebox/netns.sh): the Freebox stand-ins in the
# background (options as for stubs/Freebox: --no-server, --no-player, --player "Name=code"...), then the app.
cd "$(dirname "$0")/.."
dotnet stubs/Freebox/bin/Debug/net10.0/Freebox.dll "$@" &
devices=$!
sleep 2
dotnet example/bin/Debug/net10.0/example.dll
kill $devices
