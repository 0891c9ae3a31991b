#!/bin/bash
# Stand-in for the MEDICUS AIS's database: builds the file-function UDF library, lets the local Firebird 3
# server load it, starts the server (loopback only) if it is not running and creates the database anew
# with schema.sql. Needs root and Debian's firebird3.0-server, firebird3.0-utils and a C compiler.
#   MEDICUS_DB  the database file (default /var/lib/firebird/3.0/data/erepository-medicus/medicus.fdb);
#               the tenant's AisUrl is then firebird://127.0.0.1:$MEDICUS_DB
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
DB="${MEDICUS_DB:-/var/lib/firebird/3.0/data/erepository-medicus/medicus.fdb}"
CONF=/etc/firebird/3.0/firebird.conf
INIT=/etc/init.d/firebird3.0
. /etc/firebird/3.0/SYSDBA.password   # ISC_USER, ISC_PASSWORD

# The UDF library goes to the server's own UDF folder, which "UdfAccess = Restrict UDF" opens.
UDFDIR="$(ls -d /usr/lib/*/firebird/3.0/UDF | head -n 1)"
cc -shared -fPIC -O2 -Wall -o "$UDFDIR/erepository_medicus_udf.so" "$HERE/medicus_udf.c"

changed=0
if ! grep -qE '^UdfAccess *= *Restrict UDF *$' "$CONF"; then
  if grep -qE '^UdfAccess' "$CONF"; then
    sed -i -E 's/^UdfAccess.*/UdfAccess = Restrict UDF/' "$CONF"
  else
    echo 'UdfAccess = Restrict UDF' >> "$CONF"
  fi
  changed=1
fi
grep -qE '^RemoteBindAddress *= *(localhost|127\.0\.0\.1)' "$CONF" || { echo "$CONF must keep RemoteBindAddress = localhost" >&2; exit 1; }

if pidof fbguard > /dev/null; then
  [ "$changed" = 0 ] || "$INIT" restart
else
  "$INIT" start
fi
for i in $(seq 1 30); do
  fbsvcmgr localhost:service_mgr -user "$ISC_USER" -password "$ISC_PASSWORD" -info_server_version > /dev/null 2>&1 && break
  sleep 1
done

# A new database each time; its folder is also the root of the documents' files.
DIR="$(dirname "$DB")"
if [ -e "$DB" ]; then
  echo "DROP DATABASE;" | isql-fb -q -user "$ISC_USER" -password "$ISC_PASSWORD" "localhost:$DB"
fi
rm -rf "$DIR/eParafa"
mkdir -p "$DIR"
chown firebird:firebird "$DIR"
chmod 0770 "$DIR"
{
  echo "SET SQL DIALECT 3;"
  echo "CREATE DATABASE 'localhost:$DB' USER '$ISC_USER' PASSWORD '$ISC_PASSWORD' PAGE_SIZE 8192 DEFAULT CHARACTER SET UTF8;"
  cat "$HERE/schema.sql"
} | isql-fb -q -b -ch UTF8
echo "MEDICUS database ready: firebird://127.0.0.1:$DB"
