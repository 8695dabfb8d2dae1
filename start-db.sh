#!/usr/bin/env bash
# Starts a local PostgreSQL on localhost:55432 with a database named storage, unless one answers there
# already, then loads src/Storage.sql and any SQL files given as arguments.
set -euo pipefail
cd "$(dirname "$0")"
port=55432
data=/tmp/storage-pgdata
psql_storage() { PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -p "$port" -U postgres -d storage "$@"; }
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq postgresql
fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

if ! "$bin/pg_isready" -q -h localhost -p "$port"; then
    if [ ! -f "$data/PG_VERSION" ]; then
        mkdir -p "$data" && chown "$(id -u postgres 2>/dev/null || id -u)" "$data"
        as_postgres "$bin/initdb" -D "$data" -U postgres --auth=trust >/dev/null
    fi
    as_postgres "$bin/pg_ctl" -D "$data" -o "-p $port -k /tmp -c listen_addresses=localhost" -l "$data/log" -w start
    psql -h localhost -p "$port" -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'storage'" | grep -q 1 \
        || createdb -h localhost -p "$port" -U postgres storage
fi

for file in src/Storage.sql "$@"; do
    psql_storage -f "$file"
done
