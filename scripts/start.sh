#!/usr/bin/env bash
# Starts the site at http://127.0.0.1:8080/Proj_admin/ : PostgreSQL (the database is made when
# missing), the mail server on 127.0.0.1:2525, fastcgi-mono-server4 and nginx in front.
# SITE_DIR serves another copy of the site (the tests use one with their caller pages).
set -euo pipefail
cd "$(dirname "$0")/.."
site=$(realpath "${SITE_DIR:-site}")
run=/tmp/proj-run
export MONO_IOMAP=all
[ -f site/bin/App_Code.Proj.dll ] || dotnet build src/App_Code.csproj -v q -nologo
pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}') start 2>/dev/null || true
if ! PGPASSWORD=proj psql -h 127.0.0.1 -U proj -d proj -qtAc 'select 1' >/dev/null 2>&1; then
  bash scripts/setup-db.sh
fi
mkdir -p "$run/root" "$run/mail/cur" "$run/mail/new" "$run/mail/tmp"
pkill -f 'fastcgi-mono-server4.exe /applications=/Proj_admin' || true
pkill -f 'aiosmtpd -n -l 127.0.0.1:2525' || true
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
sleep 1
ln -sfn "$site" "$run/root/Proj_admin"
nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" >"$run/smtp.log" 2>&1 &
nohup fastcgi-mono-server4 /applications=/Proj_admin:"$site" /socket=tcp:127.0.0.1:9000 >"$run/mono.log" 2>&1 &
cat >"$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  server {
    listen 127.0.0.1:8080;
    root $run/root;
    location /Proj_admin {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -c "$run/nginx.conf"
for i in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/Proj_admin/Modules/Main/Login.aspx || true)
  [ "$code" = 200 ] && break
  sleep 1
done
[ "$code" = 200 ] || { echo "site did not start (HTTP $code); see $run/mono.log"; exit 1; }
echo "site: http://127.0.0.1:8080/Proj_admin/Modules/Main/Login.aspx (sign in as demo / demo1234)"
