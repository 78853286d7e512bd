#!/bin/bash
# Starts EasyWin.exe on this Linux machine as Windows would: under Mono, with the stand-ins of stubs/ for the Windows host
# (built first when the program is missing; under Xvfb when there is no display) and stubs/pe-sites.py for the WinPE
# authors' sites, reached through http_proxy (EasyWin alone: not the build, the tests or NuGet).
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
source "$root/stubs/env.sh" || exit 1
[ -f "$root/src/bin/Debug/net48/EasyWin.exe" ] || dotnet build "$root/EasyWin.slnx" || exit 1
# The port is this checkout's own (nginx's + 1000): a proxy already answering there serves this folder.
port=$((${EASYWIN_HTTP##*:} + 1000))
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  nohup python3 "$root/stubs/pe-sites.py" "$root/.state/pe" $port </dev/null >>"$root/.state/pe-sites.log" 2>&1 &
  echo $! > "$root/.state/pe-sites.pid"
fi
export http_proxy=http://127.0.0.1:$port XDG_CONFIG_HOME=$root/.state/config
if [ -n "$DISPLAY" ]; then exec mono "$root/src/bin/Debug/net48/EasyWin.exe" "$@"; fi
exec xvfb-run -a mono "$root/src/bin/Debug/net48/EasyWin.exe" "$@"
