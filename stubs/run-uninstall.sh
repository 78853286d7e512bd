#!/bin/bash
# Starts Uninstall.exe on this Linux machine as Windows would: under Mono, with the stand-ins of stubs/ for the Windows host
# (built first when the program is missing; under Xvfb when there is no display).
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
source "$root/stubs/env.sh" || exit 1
[ -f "$root/uninstall/bin/Debug/net48/Uninstall.exe" ] || dotnet build "$root/EasyWin.slnx" || exit 1
if [ -n "$DISPLAY" ]; then exec mono "$root/uninstall/bin/Debug/net48/Uninstall.exe" "$@"; fi
exec xvfb-run -a mono "$root/uninstall/bin/Debug/net48/Uninstall.exe" "$@"
