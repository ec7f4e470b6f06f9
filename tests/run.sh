#!/usr/bin/env bash
# Installs and starts what the tests need (PostgreSQL, MariaDB, unixODBC with the SQLite ODBC
# driver), then builds the library and runs its tests. A second run skips what is already there.
# Runs as root, as CI does.
set -euo pipefail
cd "$(dirname "$0")/.."

export DEBIAN_FRONTEND=noninteractive

missing=""
for pkg in postgresql-15 mariadb-server unixodbc libsqliteodbc; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
    apt-get update -q
    apt-get install -y -q $missing
fi

# PostgreSQL: a user with a password over TCP on localhost.
if ! pg_lsclusters -h | grep -q " online"; then
    pg_ctlcluster 15 main start
fi
runuser -u postgres -- psql -q -c "DO \$\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='tools') THEN CREATE ROLE tools LOGIN PASSWORD 'tools'; END IF; END\$\$;"
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname='tools'" | grep -q 1 \
    || runuser -u postgres -- createdb -O tools tools

# MariaDB: a test database and user reachable over TCP on localhost.
if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    sh -c 'mariadbd-safe >/dev/null 2>&1 &'
    for _ in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS tools;
    CREATE USER IF NOT EXISTS 'tools'@'localhost' IDENTIFIED BY 'tools';
    CREATE USER IF NOT EXISTS 'tools'@'127.0.0.1' IDENTIFIED BY 'tools';
    GRANT ALL ON tools.* TO 'tools'@'localhost';
    GRANT ALL ON tools.* TO 'tools'@'127.0.0.1';"

dotnet test tests/Tools.Tests
