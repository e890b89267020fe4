#!/usr/bin/env bash
# Starts what the programs use on this machine: "db" starts PostgreSQL (the database stand-in) with
# the role eft and the database eftdb; "web" also starts the SMTP sink (port 2525), the Mono FastCGI
# server (port 9000) and nginx (port 8080) serving the Ad Hoc web site from web/.
set -euo pipefail
cd "$(dirname "$0")"
version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_admin() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname='eft'")" = 1 ] || psql_admin "CREATE ROLE eft LOGIN CREATEDB PASSWORD 'eft'"
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname='eftdb'")" != 1 ]; then
  psql_admin "CREATE DATABASE eftdb OWNER eft"
  PGPASSWORD=eft psql -q -h 127.0.0.1 -U eft -d eftdb -c "CREATE DOMAIN datetime AS timestamp"
fi
[ "${1:-web}" = db ] && exit 0
