#!/usr/bin/env bash
# Makes this machine's PostgreSQL ready for the program and its tests: installs Debian's postgresql
# when missing, starts its cluster, gives the postgres user the password "postgres" and creates the
# database named by $1 (default bc2sql).
set -euo pipefail
db="${1:-bc2sql}"

if ! command -v pg_lsclusters >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main >/dev/null
fi
read -r version cluster _ <<<"$(pg_lsclusters -h | head -1)"
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
for _ in $(seq 1 30); do
  pg_isready -q -h localhost && break
  sleep 1
done

psql_root() { (cd / && su postgres -c "psql -q -v ON_ERROR_STOP=1 $*"); }
psql_root "-c \"ALTER USER postgres PASSWORD 'postgres'\""
if [ "$(cd / && su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$db'\"")" != "1" ]; then
  psql_root "-c 'CREATE DATABASE \"$db\"'"
fi
