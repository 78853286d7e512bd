# Sourced (`source stubs/env.sh`): stands in for the Windows host around EasyWin on this Linux machine.
# Puts stubs/bin (powershell.exe, bcdedit.exe) first on PATH and .state/lib (user32) on LD_LIBRARY_PATH, points
# the stand-ins at their state files, sets SystemDrive, and starts (if not running) a local nginx that stands in
# for Microsoft's download server.
_ew_root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
bash "$_ew_root/stubs/setup.sh" || return 1
export PATH="$_ew_root/stubs/bin:$PATH"
export LD_LIBRARY_PATH="$_ew_root/.state/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export EASYWIN_DISKS=${EASYWIN_DISKS:-$_ew_root/.state/disks.json}
export EASYWIN_BCD=${EASYWIN_BCD:-$_ew_root/.state/bcd.json}
export SystemDrive=C:
export EASYWIN_WWW=$_ew_root/.state/www
export EASYWIN_HTTP=$(cat "$_ew_root/.state/http")
export EASYWIN_CATALOG11=$EASYWIN_HTTP/products.xml EASYWIN_CATALOG10=$EASYWIN_HTTP/products.xml
_ew_port=${EASYWIN_HTTP##*:}
# The port is this checkout's own: a server already answering there serves this folder.
if ! (exec 3<>"/dev/tcp/127.0.0.1/$_ew_port") 2>/dev/null; then
  mkdir -p "$_ew_root/.state/nginx"
  cat > "$_ew_root/.state/nginx.conf" <<CONF
user $(id -un);
pid $_ew_root/.state/nginx.pid;
error_log $_ew_root/.state/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $_ew_root/.state/nginx;
  types { text/xml xml; }
  default_type application/octet-stream;
  server {
    listen ${EASYWIN_HTTP#http://};
    root $EASYWIN_WWW;
  }
}
CONF
  nginx -p "$_ew_root/.state/nginx" -e "$_ew_root/.state/nginx/error.log" -c "$_ew_root/.state/nginx.conf" || return 1
fi
unset _ew_root _ew_port
