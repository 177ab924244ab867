#!/usr/bin/env bash
# Stand-in setup: installs Debian's PostgreSQL when it is missing, starts it on 127.0.0.1 and
# sets the postgres user's password, so the host and source databases of the stand-in can be made.
set -euo pipefail
PGPASSWORD_VALUE="${HOST_PG_PASSWORD:-postgres}"
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq postgresql >/dev/null
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
PGDATA="${HOST_PG_DATA:-/var/lib/postgresql/standin}"
if [ ! -s "$PGDATA/PG_VERSION" ]; then
  mkdir -p "$PGDATA"; chown postgres:postgres "$PGDATA"
  PWFILE=$(mktemp); echo "$PGPASSWORD_VALUE" > "$PWFILE"; chown postgres "$PWFILE"
  su postgres -s /bin/sh -c "$PGBIN/initdb -D $PGDATA -A md5 --username=postgres --pwfile=$PWFILE -E UTF8 --locale=C.UTF-8" >/dev/null
  rm -f "$PWFILE"
fi
if ! su postgres -s /bin/sh -c "$PGBIN/pg_ctl -D $PGDATA status" >/dev/null 2>&1; then
  # Debian's own cluster, if the install started it, would hold the port.
  for c in $(pg_lsclusters -h 2>/dev/null | awk '$4=="online"{print $1"/"$2}'); do pg_ctlcluster ${c%/*} ${c#*/} stop || true; done
  mkdir -p /var/run/postgresql; chown postgres:postgres /var/run/postgresql
  su postgres -s /bin/sh -c "$PGBIN/pg_ctl -D $PGDATA -l $PGDATA/server.log -o '-c listen_addresses=127.0.0.1 -p ${HOST_PG_PORT:-5432}' -w start" >/dev/null
fi
echo "postgres ready on 127.0.0.1:${HOST_PG_PORT:-5432}"
