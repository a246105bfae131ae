#!/usr/bin/env bash
# Makes sure the local PostgreSQL 15 that appsettings.json points at is installed and running, with
# the elroria role, the store's database and the tests' database. Installing needs root or sudo;
# the server itself runs as the postgres user, since PostgreSQL refuses to run as root.
set -euo pipefail
as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
as_postgres() { (cd / && if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi); }

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
  as_root apt-get update -q
  as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15
fi
pg_lsclusters -h | grep -q '^15 \+main ' || as_root pg_createcluster 15 main
pg_lsclusters -h | grep -q '^15 \+main .* online ' || as_postgres pg_ctlcluster 15 main start

as_postgres psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'elroria'" | grep -q 1 ||
  as_postgres psql -qc "CREATE ROLE elroria LOGIN PASSWORD 'elroria'"
for database in elroria elroria_test; do
  as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = '$database'" | grep -q 1 ||
    as_postgres psql -qc "CREATE DATABASE $database OWNER elroria"
done
