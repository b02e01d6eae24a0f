#!/usr/bin/env bash
# Starts the SQL Server stand-in: PostgreSQL (as the postgres user when run as root, since it
# refuses root) in a data folder of its own, the schema (emptied on every start), then the TDS
# endpoint, and returns once the endpoint listens. The endpoint must be built (dotnet build).
# Settings: TDS_PORT (14330), SQLSTUB_PGPORT (54330), SQLSTUB_DIR (data, socket and logs).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${SQLSTUB_DIR:-/tmp/sqlstub}
port=${TDS_PORT:-14330}
pgport=${SQLSTUB_PGPORT:-54330}
bin=$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

mkdir -p "$dir"
if [ "$(id -u)" = 0 ]; then chown postgres "$dir"; fi
cd "$dir"
[ -f "$dir/data/PG_VERSION" ] || as_pg "$bin/initdb" -D "$dir/data" -A trust -U postgres >/dev/null
as_pg "$bin/pg_ctl" -D "$dir/data" status >/dev/null ||
  as_pg "$bin/pg_ctl" -D "$dir/data" -l "$dir/pg.log" -w -o "-k $dir -p $pgport -c listen_addresses=''" start >/dev/null
psql=(psql -h "$dir" -p "$pgport" -U postgres -v ON_ERROR_STOP=1 -q)
"${psql[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'zenbevel'" | grep -q 1 ||
  "${psql[@]}" -d postgres -c "CREATE DATABASE zenbevel"
PGOPTIONS='-c client_min_messages=warning' "${psql[@]}" -d zenbevel -f "$here/schema.sql"

if ! listening "$port"; then
  TDS_PORT=$port TDS_PG="Host=$dir;Port=$pgport;Username=postgres;Database=zenbevel" \
    nohup dotnet "$here/bin/Debug/net10.0/SqlServer.dll" >"$dir/tds.log" 2>&1 &
  for _ in $(seq 150); do listening "$port" && break; sleep 0.2; done
fi
listening "$port" || { echo "TDS endpoint did not start; see $dir/tds.log" >&2; exit 1; }
echo "SQL Server stand-in on 127.0.0.1,$port"
