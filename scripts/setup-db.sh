#!/usr/bin/env bash
# Installs MariaDB if it is missing, starts the local (offline) server on 3306 and the online
# copy's server on 3307 (its own data dir), creates the login of appsettings.json and loads
# src/Data/mbfhi.sql into both. Running it again does no harm.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld

# start_server DATADIR PORT SOCKET
start_server() {
  local datadir=$1 port=$2 socket=$3
  if [ ! -d "$datadir/mysql" ]; then
    mkdir -p "$datadir" && chown mysql:mysql "$datadir"
    mariadb-install-db --user=mysql --datadir="$datadir" >/dev/null
  fi
  if ! mariadb-admin --socket="$socket" ping >/dev/null 2>&1; then
    nohup mariadbd --user=mysql --datadir="$datadir" --port="$port" --socket="$socket" \
      --bind-address=127.0.0.1 --pid-file="$datadir/mariadb.pid" >"$datadir/server.log" 2>&1 &
    for _ in $(seq 60); do
      mariadb-admin --socket="$socket" ping >/dev/null 2>&1 && break
      sleep 1
    done
  fi
  mariadb --socket="$socket" <<SQL
CREATE USER IF NOT EXISTS 'mbfhi'@'localhost' IDENTIFIED BY 'mbfhi';
CREATE USER IF NOT EXISTS 'mbfhi'@'127.0.0.1' IDENTIFIED BY 'mbfhi';
GRANT ALL PRIVILEGES ON mbfhi.* TO 'mbfhi'@'localhost';
GRANT ALL PRIVILEGES ON mbfhi.* TO 'mbfhi'@'127.0.0.1';
SQL
  mariadb --socket="$socket" < src/Data/mbfhi.sql
}

start_server /var/lib/mysql 3306 /run/mysqld/mysqld.sock
start_server /var/lib/mysql-online 3307 /run/mysqld/mysqld-online.sock
echo "MariaDB ready: offline on 127.0.0.1:3306, online on 127.0.0.1:3307"
