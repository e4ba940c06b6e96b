#!/usr/bin/env bash
# Runs a command beside a throw-away MariaDB server, the stand-in for the engine's SQL Server:
# makes a data directory in a temporary folder, starts mariadbd on a unix socket there, creates
# the database spromoex from src/SPromoEx/schema.sql, exports SPROMOEX_DB (the connection string),
# MONO_IOMAP=all and MYSQL_UNIX_PORT (for the mariadb client), runs the command, stops the server
# and exits with the command's status.
# Usage: stubs/with-db.sh COMMAND [ARGS...]
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dir=$(mktemp -d)
pid=
stop() {
  if [ -n "$pid" ]; then kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; fi
  rm -rf "$dir"
}
trap stop EXIT
options=(--no-defaults --datadir="$dir/data" --lower-case-table-names=1 --user=root)
mariadb-install-db "${options[@]}" --auth-root-authentication-method=normal --skip-test-db >"$dir/install.log" 2>&1 \
  || { cat "$dir/install.log" >&2; exit 1; }
export MYSQL_UNIX_PORT="$dir/mariadb.sock"
mariadbd "${options[@]}" --socket="$MYSQL_UNIX_PORT" --skip-networking --pid-file="$dir/mariadb.pid" \
  --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --log-error="$dir/error.log" 2>>"$dir/error.log" &
pid=$!
for i in $(seq 1 120); do
  mariadb-admin --no-defaults -u root ping >/dev/null 2>&1 && break
  kill -0 "$pid" 2>/dev/null || { cat "$dir/error.log" >&2; exit 1; }
  sleep 0.5
done
mariadb --no-defaults -u root -e "CREATE DATABASE spromoex CHARACTER SET utf8mb4"
mariadb --no-defaults -u root spromoex <"$root/src/SPromoEx/schema.sql"
export SPROMOEX_DB="Server=$MYSQL_UNIX_PORT;Protocol=Unix;Database=spromoex;User ID=root;Character Set=utf8mb4"
export MONO_IOMAP=all
set +e
"$@"
