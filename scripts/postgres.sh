#!/usr/bin/env bash
set -euo pipefail

PG_VER=15
PG_PORT=5432
DB_USER="${PG_MICROSERVICE_DB_USER:-melvolin}"
DB_PASS="${PG_MICROSERVICE_DB_PASS:-melvolin}"
APP_DB="${PG_MICROSERVICE_DB_NAME:-melvolin}"
AUDIT_DB="${PG_AUDIT_DB_NAME:-melvolin_audit}"
QUARTZ_DB="${PG_QUARTZ_DB_NAME:-quartz}"
SCRIPT_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

log() { echo "[postgres] $*"; }

admin_psql() {
  (cd / && runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -p "$PG_PORT" -d postgres "$@")
}

user_psql() {
  PGPASSWORD="$DB_PASS" psql -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PG_PORT" -U "$DB_USER" "$@"
}

wait_ready() {
  for _ in $(seq 1 60); do
    pg_isready -q -h 127.0.0.1 -p "$PG_PORT" && return 0
    sleep 1
  done
  log "server not ready on 127.0.0.1:$PG_PORT" >&2
  return 1
}

missing=()
for pkg in postgresql "postgresql-$PG_VER-postgis-3"; do
  dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if ((${#missing[@]})); then
  log "installing ${missing[*]}"
  apt-get update -qq >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
else
  log "packages already installed"
fi

if ! pg_lsclusters -h | awk -v v="$PG_VER" '$1 == v && $2 == "main" { found = 1 } END { exit !found }'; then
  log "creating cluster $PG_VER/main"
  pg_createcluster -p "$PG_PORT" "$PG_VER" main >/dev/null
fi

if [[ "$(pg_conftool -s "$PG_VER" main show port 2>/dev/null || true)" != "$PG_PORT" ]]; then
  log "setting port $PG_PORT"
  pg_conftool "$PG_VER" main set port "$PG_PORT"
  pg_ctlcluster "$PG_VER" main status >/dev/null 2>&1 && pg_ctlcluster "$PG_VER" main restart
fi

if pg_ctlcluster "$PG_VER" main status >/dev/null 2>&1; then
  log "cluster $PG_VER/main already running"
else
  log "starting cluster $PG_VER/main"
  pg_ctlcluster "$PG_VER" main start
fi
wait_ready

log "ensuring role $DB_USER and databases $APP_DB, $AUDIT_DB, $QUARTZ_DB"
admin_psql -v u="$DB_USER" -v pw="$DB_PASS" \
  -v db1="$APP_DB" -v db2="$AUDIT_DB" -v db3="$QUARTZ_DB" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN SUPERUSER PASSWORD %L', :'u', :'pw')
 WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') \gexec
SELECT format('ALTER ROLE %I LOGIN SUPERUSER', :'u')
 WHERE EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u' AND NOT (rolcanlogin AND rolsuper)) \gexec
SELECT format('CREATE DATABASE %I OWNER %I', d, :'u')
  FROM unnest(ARRAY[:'db1', :'db2', :'db3']) AS d
 WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = d) \gexec
SELECT format('ALTER DATABASE %I OWNER TO %I', datname, :'u')
  FROM pg_database
 WHERE datname IN (:'db1', :'db2', :'db3') AND datdba <> (SELECT oid FROM pg_roles WHERE rolname = :'u') \gexec
SQL

if ! user_psql -d "$QUARTZ_DB" -c 'SELECT 1' >/dev/null 2>&1; then
  log "resetting password of $DB_USER"
  admin_psql -v u="$DB_USER" -v pw="$DB_PASS" <<'SQL'
SELECT format('ALTER ROLE %I PASSWORD %L', :'u', :'pw') \gexec
SQL
fi

if [[ "$(user_psql -d "$QUARTZ_DB" -tAc "SELECT to_regclass('public.qrtz_job_details') IS NOT NULL")" == t ]]; then
  log "quartz tables already present in $QUARTZ_DB"
else
  log "creating quartz tables in $QUARTZ_DB"
  user_psql -d "$QUARTZ_DB" -1 -f "$SCRIPT_DIR/quartz_tables_postgres.sql"
fi

wait_ready
log "ready on 127.0.0.1:$PG_PORT"
