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
  # The schema from DBUtility's CreateScript (README); the T-SQL procedure is refused by PostgreSQL.
  rm -f /tmp/eftdb-create.sql
  (cd DBUtility/bin/Debug && MONO_IOMAP=all mono DBUtility.exe -action=CreateScript -databaseType=SQLServer -scriptDir=. -scriptFile=/tmp/eftdb-create.sql >/dev/null)
  sed 's/^GO$/;/' /tmp/eftdb-create.sql | PGPASSWORD=eft psql -q -h 127.0.0.1 -U eft -d eftdb >/dev/null 2>&1
fi
[ "${1:-web}" = db ] && exit 0
mkdir -p web/bin
cp Caldavel.EFTAdhoc/bin/Debug/*.dll Caldavel.EFTAdhoc/bin/Debug/eftserver.xml web/bin/
(cd web && npm install --no-audit --no-fund --silent)
export MONO_IOMAP=all
pgrep -f "aiosmtpd -n -l 127.0.0.1:2525" >/dev/null || (setsid nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 > /tmp/adhoc-smtp.log 2>&1 < /dev/null &)
# Mono keeps a running site on its old settings after the admin page saves web.config: restart it.
pkill -f fastcgi-mono-server4 && sleep 1
(setsid nohup fastcgi-mono-server4 /applications=/:"$PWD/web/" /socket=tcp:127.0.0.1:9000 > /tmp/adhoc-fastcgi.log 2>&1 < /dev/null &)
cat > /tmp/adhoc-nginx.conf <<CONF
events {}
pid /tmp/adhoc-nginx.pid;
http {
  access_log /tmp/adhoc-nginx-access.log;
  error_log /tmp/adhoc-nginx-error.log;
  server {
    listen 127.0.0.1:8080;
    root $PWD/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
[ -f /tmp/adhoc-nginx.pid ] && kill "$(cat /tmp/adhoc-nginx.pid)" 2>/dev/null || true
nginx -t -q -c /tmp/adhoc-nginx.conf && nginx -c /tmp/adhoc-nginx.conf 2>>/tmp/adhoc-nginx-error.log
for i in $(seq 1 60); do [ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/expiredversion.aspx)" = 200 ] && break; sleep 1; done
echo "Ad Hoc web site: http://127.0.0.1:8080/adhocadmin.aspx"
