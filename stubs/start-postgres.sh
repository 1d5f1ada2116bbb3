#!/usr/bin/env bash
# Stand-in for SQL Server: starts the PostgreSQL that the SQL Server stand-in hands each statement
# to, installing Debian's postgresql where it is missing, with the password login on 127.0.0.1
# that the stand-in's default setting (StandInServer.DefaultPostgres) uses.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
until /usr/lib/postgresql/"$version"/bin/pg_isready -h 127.0.0.1 -q; do sleep 0.5; done
cd /tmp && runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"
