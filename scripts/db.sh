#!/bin/bash
# Starts the project's MariaDB on 127.0.0.1:3306 with its data folder inside the checkout (.db/,
# git-ignored), never as a system service. On the first start it creates the database `sias`, the
# user that the program connects as, and loads the schema and rows in src/ValtaRia/App_Data/sql.
# The first commit's SQL quotes identifiers with double quotes, so the server runs with ANSI_QUOTES.
#   scripts/db.sh start | stop
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
data=$root/.db/data
sock=$root/.db/mysqld.sock
cmd=${1:-start}
if [ "$cmd" = stop ]; then
  [ -f "$root/.db/mysqld.pid" ] && kill "$(cat "$root/.db/mysqld.pid")" 2>/dev/null || true
  exit 0
fi
fresh=0
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --no-defaults --user=root --datadir="$data" --auth-root-authentication-method=normal >"$root/.db/install.log" 2>&1
  fresh=1
fi
if ! mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1; then
  mariadbd --no-defaults --user=root --datadir="$data" --socket="$sock" --pid-file="$root/.db/mysqld.pid" \
    --bind-address=127.0.0.1 --port=3306 --skip-name-resolve --lower-case-table-names=1 \
    --sql-mode=ANSI_QUOTES,STRICT_TRANS_TABLES,ERROR_FOR_DIVISION_BY_ZERO,NO_AUTO_CREATE_USER,NO_ENGINE_SUBSTITUTION \
    --log-error="$root/.db/error.log" &
  for i in $(seq 1 60); do
    mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
  done
fi
if [ $fresh = 1 ]; then
  mariadb --no-defaults --socket="$sock" -uroot <<SQL
CREATE DATABASE sias CHARACTER SET utf8mb4;
CREATE USER 'sias_db'@'127.0.0.1' IDENTIFIED BY '';
CREATE USER 'sias_db'@'localhost' IDENTIFIED BY '';
CREATE DATABASE main CHARACTER SET utf8mb4;
GRANT ALL PRIVILEGES ON \`sias%\`.* TO 'sias_db'@'127.0.0.1';
GRANT ALL PRIVILEGES ON \`sias%\`.* TO 'sias_db'@'localhost';
GRANT ALL PRIVILEGES ON main.* TO 'sias_db'@'127.0.0.1';
GRANT ALL PRIVILEGES ON main.* TO 'sias_db'@'localhost';
SQL
  shopt -s nullglob
  for f in "$root"/src/ValtaRia/App_Data/sql/*.sql; do
    mariadb --no-defaults --socket="$sock" -uroot sias < "$f"
  done
fi
echo "MariaDB is up on 127.0.0.1:3306 (socket $sock)"
