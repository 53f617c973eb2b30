#!/usr/bin/env bash
# Starts or stops the private PostgreSQL cluster (127.0.0.1, user postgres, trust auth) that the
# tests and the example use: scripts/db.sh start | stop
set -euo pipefail
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
DATA=${MULTICASE_PGDATA:-/tmp/multicase-pgdata}
PORT=${MULTICASE_PGPORT:-5432}
as_postgres() { runuser -u postgres -- "$@"; }
case "${1:-}" in
  start)
    if [ ! -f "$DATA/PG_VERSION" ]; then
      mkdir -p "$DATA" && chown postgres "$DATA"
      as_postgres "$PGBIN/initdb" -D "$DATA" -A trust -U postgres >/dev/null
    fi
    if ! as_postgres "$PGBIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
      as_postgres "$PGBIN/pg_ctl" -D "$DATA" -o "-h 127.0.0.1 -p $PORT -k /tmp" -l "$DATA/server.log" -w start >/dev/null
    fi
    ;;
  stop)
    as_postgres "$PGBIN/pg_ctl" -D "$DATA" -m fast -w stop >/dev/null || true
    ;;
  *)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
