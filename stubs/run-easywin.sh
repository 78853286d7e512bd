#!/bin/bash
# Starts EasyWin.exe on this Linux machine as Windows would: under Mono, with the stand-ins of stubs/ for the Windows host
# (built first when the program is missing; under Xvfb when there is no display).
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
source "$root/stubs/env.sh" || exit 1
[ -f "$root/src/bin/Debug/net48/EasyWin.exe" ] || dotnet build "$root/EasyWin.slnx" || exit 1
if [ -n "$DISPLAY" ]; then exec mono "$root/src/bin/Debug/net48/EasyWin.exe" "$@"; fi
exec xvfb-run -a mono "$root/src/bin/Debug/net48/EasyWin.exe" "$@"
