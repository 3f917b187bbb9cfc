#!/bin/bash
# Build, start the local stand-in servers and run the tests, the site or the example.
#   ./run.sh test      install what is missing, start the servers, build, run all tests, stop
#   ./run.sh start     install, start the servers and the site at http://127.0.0.1:8080/PCS/PCSMenu
#   ./run.sh servers   (re)start the servers and reload the stores, without building
#   ./run.sh stop      stop everything that start started
#   ./run.sh example [args]   run the library example (after start)
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$ROOT/.run"
PGBIN=/usr/lib/postgresql/15/bin
PGPORT=5433
export MONO_IOMAP=all
mkdir -p "$RUN"
# Stops the process named by a pidfile, if any, waits until it has ended, and drops the file.
stop_pid() {
    local pid
    pid="$(cat "$1" 2>/dev/null)" && { kill "$pid" 2>/dev/null || true; }
    for _ in $(seq 50); do [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$1"
}

install_deps() {
    local need=""
    for p in mono-complete libmono-system-web-mvc3.0-cil mono-fastcgi-server4 nginx-light postgresql slapd ldap-utils; do
        dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
    done
    if [ -n "$need" ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
    fi
}

build() {
    dotnet build "$ROOT/tests/Security.Tests.csproj" -nologo -v q -clp:ErrorsOnly
    dotnet build "$ROOT/examples/SecurityExample.csproj" -nologo -v q -clp:ErrorsOnly
}

# --- PostgreSQL: databases security and oitshare on 127.0.0.1:5433 ---
# The server runs as postgres, which may not reach into the checkout: its folder is under /tmp, one per checkout.
PGDIR="/tmp/security-pg-$(echo "$ROOT" | md5sum | cut -c1-8)"
start_pg() {
    mkdir -p "$PGDIR" && chown postgres "$PGDIR"
    if [ ! -f "$PGDIR/data/PG_VERSION" ]; then
        su postgres -c "cd / && $PGBIN/initdb -D $PGDIR/data -U postgres --auth=trust" >/dev/null
    fi
    if ! su postgres -c "cd / && $PGBIN/pg_ctl -D $PGDIR/data status" >/dev/null 2>&1; then
        su postgres -c "cd / && $PGBIN/pg_ctl -D $PGDIR/data -l $PGDIR/log -w -o '-p $PGPORT -c listen_addresses=127.0.0.1 -k $PGDIR' start" >/dev/null
    fi
}
psql_run() { PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $PGPORT -U postgres "$@"; }
load_db() {
    for db in security oitshare; do
        psql_run -d postgres -c "DROP DATABASE IF EXISTS $db" -c "CREATE DATABASE $db" >/dev/null
    done
    psql_run -d security -f "$ROOT/db/security.sql" >/dev/null
    psql_run -d oitshare -f "$ROOT/db/complaints.sql" >/dev/null
}
stop_pg() { su postgres -c "cd / && $PGBIN/pg_ctl -D $PGDIR/data -m fast stop" >/dev/null 2>&1 || true; }

# --- token service stand-in (stubs/AuthApi) on 127.0.0.1:8888 ---
AUTHAPI="$ROOT/stubs/AuthApi/bin/Debug/net48/AuthApi.exe"
start_authapi() {
    stop_authapi
    mono "$AUTHAPI" >"$RUN/authapi.log" 2>&1 &
    echo $! >"$RUN/authapi.pid"
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8888) 2>/dev/null && return 0; sleep 0.2; done
    echo "AuthApi did not start, see $RUN/authapi.log" >&2; return 1
}
stop_authapi() { stop_pid "$RUN/authapi.pid"; }

# --- ADAM stand-in: slapd on 127.0.0.1:3389 (stubs/ldap), data under .run/ldap, reseeded at each start ---
LDAPPORT=3389
start_ldap() {
    stop_ldap
    rm -rf "$RUN/ldap" && mkdir -p "$RUN/ldap/data"
    sed -e "s#@RUN@#$RUN/ldap#g" -e "s#@STUBS@#$ROOT/stubs/ldap#g" "$ROOT/stubs/ldap/slapd.conf" >"$RUN/ldap/slapd.conf"
    slapd -f "$RUN/ldap/slapd.conf" -h "ldap://127.0.0.1:$LDAPPORT/"
    for _ in $(seq 50); do
        ldapsearch -x -H "ldap://127.0.0.1:$LDAPPORT" -s base -b "" >/dev/null 2>&1 && break; sleep 0.2
    done
    ldapadd -x -H "ldap://127.0.0.1:$LDAPPORT" -D "cn=admin,dc=callania,dc=local" -w secret \
        -f "$ROOT/stubs/ldap/seed.ldif" >/dev/null
}
stop_ldap() { stop_pid "$RUN/ldap/slapd.pid"; }

start_servers() {
    start_pg
    load_db
    start_authapi
    start_ldap
}
stop_servers() {
    stop_ldap
    stop_authapi
    stop_pg
}

# --- the Provider Complaint System: SMTP receiver, fastcgi-mono-server4, nginx on 127.0.0.1:8080 ---
SITE_LOG=/tmp/pcs-site-log   # ErrorPath in web/Web.config
start_site() {
    stop_site
    mkdir -p "$RUN/nginx" "$RUN/site-tmp" "$SITE_LOG"
    python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525 >"$RUN/smtp.log" 2>&1 &
    echo $! >"$RUN/smtp.pid"
    (cd "$ROOT/web" && TMPDIR="$RUN/site-tmp" exec fastcgi-mono-server4 --applications=/:"$ROOT/web" \
        --socket=tcp:127.0.0.1:9000 >>"$RUN/fastcgi.log" 2>&1) &
    echo $! >"$RUN/fastcgi.pid"
    nginx -p "$ROOT/" -c web/nginx.conf -e .run/nginx/error.log
    local i code   # the first request compiles the site and its views
    for i in $(seq 1 90); do
        code=$(curl -s -m 60 -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/PCS/Index || true)
        [ "$code" = 200 ] && return 0
        sleep 1
    done
    echo "the site did not answer on http://127.0.0.1:8080 (see .run/fastcgi.log)" >&2; return 1
}
stop_site() {
    stop_pid "$RUN/nginx/nginx.pid"   # TERM: nginx's fast shutdown
    stop_pid "$RUN/fastcgi.pid"
    stop_pid "$RUN/smtp.pid"
}

seed_tests() {
    psql_run -d security -f "$ROOT/tests/data/security-seed.sql" >/dev/null
    psql_run -d oitshare -f "$ROOT/tests/data/complaints-seed.sql" >/dev/null
}
# The runner runs in the tests' folder and domain (-noappdomain), with their config as its own. Mono's LDAP client
# (Novell.Directory.Ldap) races with its reader thread when it disconnects: the legacy policy keeps an exception
# on that thread from ending the process, and a run that Mono aborts all the same is run again on fresh data.
run_tests() {
    local tools=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472 bin="$ROOT/tests/bin" rc=0 try
    cp "$tools"/xunit.console.exe "$tools"/xunit.runner.*.dll "$bin"/
    sed 's|<runtime>|<runtime><legacyUnhandledExceptionPolicy enabled="1" />|' "$bin/Security.Tests.dll.config" \
        >"$bin/xunit.console.exe.config"
    for try in 1 2 3; do
        if [ $try -gt 1 ]; then
            echo "Mono aborted the test run (exit $rc); running the tests again on fresh data"
            stop_site   # the site's pooled connections would keep the stores from being dropped
            load_db && start_ldap && start_site
        fi
        seed_tests
        rc=0
        (cd "$bin" && mono xunit.console.exe Security.Tests.dll -noappdomain "$@") || rc=$?
        [ $rc -lt 128 ] && break
    done
    return $rc
}

case "${1:-test}" in
    test)
        install_deps
        build
        start_servers
        trap 'stop_site; stop_servers' EXIT
        start_site
        shift || true
        run_tests "$@"
        ;;
    start)
        install_deps
        build
        start_servers
        start_site
        echo "Site: http://127.0.0.1:8080/PCS/PCSMenu"
        ;;
    servers)
        start_servers
        ;;
    stop)
        stop_site
        stop_servers
        ;;
    example)
        shift
        mono "$ROOT/examples/bin/SecurityExample.exe" "$@"
        ;;
    *)
        echo "usage: $0 test|start|stop|example" >&2; exit 2;;
esac
