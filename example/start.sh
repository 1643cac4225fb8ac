#!/usr/bin/env bash
# Starts the example shop on loopback: PostgreSQL, the gateway replacement, fastcgi-mono-server4 and nginx.
# Usage: bash example/start.sh [PORT]    the shop on PORT (8080), the gateway replacement on PORT+1
#        bash example/start.sh stop      stops what an earlier start began
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
run=/tmp/sylebex-example

if [ "${1:-}" = stop ]; then
    for f in "$run"/*.pid; do
        [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null || true
        rm -f "$f"
    done
    exit 0
fi

port=${1:-8080}
bash "$0" stop
mkdir -p "$run"

# PostgreSQL: the example's own database, made new at each start, as the shop's other data lives in memory.
cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
pg_ctlcluster $cluster start 2>/dev/null || true
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='sylebex'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE sylebex LOGIN PASSWORD 'sylebex'\""
su postgres -c "dropdb --if-exists sylebex_example && createdb -O sylebex sylebex_example"
rm -f "$here/App_Data/InstalledPlugins.txt"

if [ -z "${SKIP_BUILD:-}" ]; then
    dotnet build "$here/Example.csproj" -v q -nologo
    dotnet build "$root/stubs/Gateway/Gateway.csproj" -v q -nologo
fi

nohup mono "$root/stubs/Gateway/bin/Debug/net48/Sylebex.Gateway.exe" $((port + 1)) > "$run/gateway.log" 2>&1 &
echo $! > "$run/gateway.pid"
nohup fastcgi-mono-server4 --applications=/:"$here" --socket=tcp:127.0.0.1:$((port + 2)) > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $here;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$((port + 2));
        }
    }
}
EOF
nginx -c "$run/nginx.conf" -p "$run"

for i in $(seq 1 180); do
    curl -sf -o /dev/null "http://127.0.0.1:$port/checkout" && break
    sleep 1
done
curl -sf -o /dev/null "http://127.0.0.1:$port/checkout" || { echo "The example shop did not start; see $run/*.log" >&2; exit 1; }
echo "Example shop: http://127.0.0.1:$port/checkout (admin: http://127.0.0.1:$port/Admin/Configure)"
echo "Gateway replacement: http://127.0.0.1:$((port + 1))/ (merchant key demo-merchant, secret demo-secret)"
