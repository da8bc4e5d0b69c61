#!/bin/bash
# Runs a command beside the SQL Server stand-in: a throwaway PostgreSQL cluster (Unix socket in a
# temporary folder, no TCP port) loaded with db/schema.sql and DATAFILE, served by sqlserver.py on
# the ConnString port of src/App.config. Stops both and removes the cluster afterwards.
# Usage: stubs/start.sh DATAFILE COMMAND [ARG...]
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
data=$(realpath "$1")
shift
port=$(sed -n 's/.*Data Source=127\.0\.0\.1,\([0-9]*\).*/\1/p' "$root/src/App.config")
bin=$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)
tmp=$(mktemp -d)
chown postgres "$tmp"
pg() { (cd "$tmp" && runuser -u postgres -- "$@"); }
trap 'kill $server 2>/dev/null; pg "$bin/pg_ctl" -D "$tmp/db" -m immediate stop >/dev/null; rm -rf "$tmp"' EXIT
pg "$bin/initdb" -A trust -U postgres -D "$tmp/db" >/dev/null
pg "$bin/pg_ctl" -D "$tmp/db" -l "$tmp/log" -o "-k $tmp -c listen_addresses=''" -w start >/dev/null
export PGHOST=$tmp PGUSER=postgres PGDATABASE=postgres
psql -q -v ON_ERROR_STOP=1 -c 'CREATE DOMAIN datetime AS timestamp(3)' -f "$root/db/schema.sql" -f "$data"
/usr/bin/python3 "$root/stubs/sqlserver.py" "$port" &
server=$!
for i in $(seq 50); do (: >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
"$@"
