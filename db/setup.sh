#!/usr/bin/env bash
# Installs what is missing (Debian's mono, xvfb, mariadb-server), starts MariaDB, creates the database and
# user named by App.config's connection string and loads db/schema.sql into it when it is empty. Used by .ci/run and start.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
command -v mono >/dev/null || need="$need mono-runtime mono-devel"
[ -f /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need="$need libmono-system-windows-forms4.0-cil"
command -v xvfb-run >/dev/null || need="$need xvfb xauth"
command -v mariadbd >/dev/null || need="$need mariadb-server"
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd-safe >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
cs=$(grep -o 'name="AccessTrack" connectionString="[^"]*"' App.config)
val() { echo "$cs" | tr ';' '\n' | grep -i "^[^=]*$1=" | head -1 | cut -d= -f2; }
db=$(val Database); user=$(val 'User ID'); pass=$(val Password)
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$db\`; CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass'; CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass'; GRANT ALL ON \`$db\`.* TO '$user'@'localhost'; GRANT ALL ON \`$db\`.* TO '$user'@'127.0.0.1'; FLUSH PRIVILEGES;"
# the schema drops and recreates every table: it is loaded only into an empty database
if [ -z "$(mariadb -N -e "SHOW TABLES" "$db")" ]; then mariadb "$db" < db/schema.sql; fi
