#!/usr/bin/env bash
# Installs unixODBC and psqlODBC, starts PostgreSQL (standing in for SQL Server) and makes the
# database "proj" anew: the SQL Server definitions, the schema and the seed.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! dpkg -s odbc-postgresql unixodbc postgresql >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq odbc-postgresql unixodbc postgresql >/dev/null
fi
cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
pg_ctlcluster $cluster start 2>/dev/null || true
until su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -q" <<'SQL'
drop database if exists proj with (force);
do $$ begin create role proj login password 'proj'; exception when duplicate_object then null; end $$;
create database proj owner proj;
SQL
for f in stubs/sqlserver.sql src/Database/schema.sql src/Database/seed.sql; do
  PGPASSWORD=proj psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U proj -d proj -f "$f"
done
echo "database proj ready on 127.0.0.1:5432"
