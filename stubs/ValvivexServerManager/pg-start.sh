#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster for the server manager stand-in and the PostgreSQL persistor:
# a new cluster in a temp folder, listening on 127.0.0.1 only. Run as root it runs PostgreSQL as the user postgres.
#   ERP_PG_DIR  (default /tmp/erepository-pg)   cluster folder, removed and made anew
#   ERP_PG_PORT (default 54329)                  port (the stand-in's setting ValvivexServerManager.PostgresPort)
# Logins over 127.0.0.1: postgres (admin) without a password, every other role with its SCRAM password.
set -euo pipefail
dir=${ERP_PG_DIR:-/tmp/erepository-pg}
port=${ERP_PG_PORT:-54329}
bin=$(dirname "$(command -v initdb 2>/dev/null || ls /usr/lib/postgresql/*/bin/initdb | tail -n 1)")
as() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

"$(dirname "$0")/pg-stop.sh" >/dev/null 2>&1 || true
rm -rf "$dir"
mkdir -p "$dir"
[ "$(id -u)" = 0 ] && chown postgres: "$dir"
as "$bin/initdb" -D "$dir/data" -U postgres -A trust -E UTF8 --locale=C >"$dir/initdb.log"
cat >"$dir/data/pg_hba.conf" <<HBA
local all all trust
host all postgres 127.0.0.1/32 trust
host all all 127.0.0.1/32 scram-sha-256
HBA
as "$bin/pg_ctl" -D "$dir/data" -l "$dir/server.log" -w \
  -o "-p $port -c listen_addresses=127.0.0.1 -k $dir" start >/dev/null
echo "PostgreSQL is running on 127.0.0.1:$port (cluster $dir/data)"
