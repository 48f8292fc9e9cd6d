#!/usr/bin/env bash
# Installs and starts what the program and its tests need on this machine (as root): Mono, Xvfb,
# PostgreSQL with the wrench database made anew from src/WrenchEpcScheduler/schema.sql, and dovecot
# with the POP3 mailbox of stubs/dovecot.conf, emptied; then builds the program.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q --no-install-recommends mono-complete xvfb xauth postgresql dovecot-pop3d

if [ -z "$(pg_lsclusters -h)" ]; then pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main; fi
read -r PG_VERSION PG_CLUSTER _ <<<"$(pg_lsclusters -h | head -1)"
pg_ctlcluster "$PG_VERSION" "$PG_CLUSTER" status >/dev/null || pg_ctlcluster "$PG_VERSION" "$PG_CLUSTER" start
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
DROP DATABASE IF EXISTS wrench WITH (FORCE);
DROP ROLE IF EXISTS wrench;
CREATE ROLE wrench LOGIN PASSWORD 'wrench';
CREATE DATABASE wrench OWNER wrench;
SQL
PGPASSWORD=wrench psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U wrench -d wrench -f src/WrenchEpcScheduler/schema.sql

dovecot -c "$PWD/stubs/dovecot.conf" stop 2>/dev/null || true
rm -rf /var/tmp/wrench-mail/wrench
mkdir -p /var/tmp/wrench-mail/wrench/Maildir/new /var/tmp/wrench-mail/wrench/Maildir/cur /var/tmp/wrench-mail/wrench/Maildir/tmp
chown -R nobody:nogroup /var/tmp/wrench-mail/wrench
dovecot -c "$PWD/stubs/dovecot.conf" >/var/tmp/wrench-mail/start.log 2>&1 || { cat /var/tmp/wrench-mail/start.log; exit 1; }

dotnet build -v q WrenchEpcScheduler.csproj
