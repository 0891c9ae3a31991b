#!/usr/bin/env bash
# Stops the throwaway PostgreSQL cluster started by pg-start.sh and removes its folder.
set -euo pipefail
dir=${ERP_PG_DIR:-/tmp/erepository-pg}
bin=$(dirname "$(command -v pg_ctl 2>/dev/null || ls /usr/lib/postgresql/*/bin/pg_ctl | tail -n 1)")
as() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ -d "$dir/data" ] || exit 0
as "$bin/pg_ctl" -D "$dir/data" -m fast -w stop
rm -rf "$dir"
