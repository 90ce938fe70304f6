#!/usr/bin/env bash
# Installs Debian's mariadb-server when missing, starts it on 127.0.0.1:3306,
# creates the database and its user, and loads the schema (and seed) of Cyrivel.Data.
# Usage: scripts/mariadb.sh [database]   (default: cyrivel)
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
db=${1:-cyrivel}
if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'cyrivel'@'localhost' IDENTIFIED BY 'cyrivel';
CREATE USER IF NOT EXISTS 'cyrivel'@'127.0.0.1' IDENTIFIED BY 'cyrivel';
GRANT ALL PRIVILEGES ON *.* TO 'cyrivel'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'cyrivel'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
for f in "$here/Cyrivel.Data/Schema/schema.sql" "$here/Cyrivel.Data/Schema/seed.sql"; do
  [ -f "$f" ] && mysql -uroot "$db" < "$f"
done
echo "MariaDB ready: database $db on 127.0.0.1:3306"
