#!/usr/bin/env bash
# Serves this folder with ASP.NET on Mono: fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
#   serve.sh [PORT]   copies the built DLLs into bin/ and starts both (PORT defaults to 8080)
#   serve.sh stop     stops both
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${TMPDIR:-/tmp}/norrorex-web-example
if [ "${1:-}" = stop ]; then
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" || true
    [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" || true
    exit 0
fi
port=${1:-8080}
fcgi=$((port + 1))
mkdir -p "$here/bin" "$run"
cp "$here"/../../002_NORROREXWeb/bin/Debug/net48/NORROREX.Web.dll "$here"/../../003_NORROREXLibrary/bin/Debug/net48/NORROREX.Library.dll "$here/bin/"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
    access_log off;
    client_body_temp_path $run;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $here;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi;
        }
    }
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:$fcgi > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"
echo "serving http://127.0.0.1:$port/TextService.ashx"
