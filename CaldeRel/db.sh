#!/bin/bash
# Private MariaDB for CaldeRel runs and tests.
#   db.sh start                               start a server on 127.0.0.1:3306 unless one answers there
#   db.sh create <2|3> <account> <database>   (re)create <database> from schema/common.sql + schema/ver<2|3>.sql
#                                             and grant the login account <account>_hid on it
#   db.sh stop                                stop the server that "start" started
# Data, socket, pid file and log live in ${CALDEREL_DB_DIR:-/tmp/calderel-mariadb}; the port can be
# changed with CALDEREL_DB_PORT. Root logs in over the socket without a password.
# The login account: the program connects as <account>_hid with the password Crypto.DecryptAES128
# returns; the MjLib stand-in returns the hidden text unchanged, i.e. the literal
# <ENCRYPTED_MYSQL_PASSWORD>. It gets ALL on its database, PROCESS (it reads
# information_schema.PROCESSLIST) and may KILL its own sessions (no privilege needed). It is made for
# '%', 'localhost' and '127.0.0.1', so that anonymous accounts cannot shadow it.
set -e
HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
DIR=${CALDEREL_DB_DIR:-/tmp/calderel-mariadb}
PORT=${CALDEREL_DB_PORT:-3306}
SOCK=$DIR/mysqld.sock
PIDF=$DIR/mysqld.pid
PASS='<ENCRYPTED_MYSQL_PASSWORD>'
PATH=$PATH:/usr/sbin:/usr/local/sbin

die() { echo "db.sh: $*" >&2; exit 1; }
usage() { die "usage: db.sh start | create <2|3> <account> <database> | stop"; }
answers() { mariadb-admin --no-defaults --connect-timeout=2 -h127.0.0.1 -P"$PORT" ping >/dev/null 2>&1; }
root() { mariadb --no-defaults --default-character-set=utf8mb4 --socket="$SOCK" -uroot "$@"; }
running() { [ -f "$PIDF" ] && kill -0 "$(cat "$PIDF")" 2>/dev/null; }

start() {
    answers && return 0
    mkdir -p "$DIR"
    local userarg=()
    [ "$(id -u)" = 0 ] && userarg=(--user=root)
    local fresh=
    if [ ! -d "$DIR/data/mysql" ]; then
        mariadb-install-db --no-defaults "${userarg[@]}" --datadir="$DIR/data" \
            --auth-root-authentication-method=normal --skip-test-db >"$DIR/install.log" 2>&1 \
            || { cat "$DIR/install.log" >&2; die "mariadb-install-db failed"; }
        fresh=1
    fi
    setsid mariadbd --no-defaults "${userarg[@]}" --datadir="$DIR/data" --socket="$SOCK" --port="$PORT" \
        --bind-address=127.0.0.1 --pid-file="$PIDF" --log-error="$DIR/mysqld.log" \
        </dev/null >/dev/null 2>&1 &
    local pid=$! i
    for i in $(seq 1 60); do
        answers && [ -S "$SOCK" ] && break
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.5
    done
    answers || { tail -n 20 "$DIR/mysqld.log" >&2; die "server did not answer on 127.0.0.1:$PORT"; }
    # Anonymous accounts would shadow 'x'@'%' for local connections.
    [ -z "$fresh" ] || root -e "DELETE FROM mysql.global_priv WHERE User = ''; FLUSH PRIVILEGES;"
}

create() {
    local fam=$1 acc=$2 db=$3
    case "$fam" in 2|3) ;; *) usage ;; esac
    [[ "$acc" =~ ^[A-Za-z0-9_]+$ && "$db" =~ ^[A-Za-z0-9_]+$ ]] || die "account and database: letters, digits, _"
    [ -S "$SOCK" ] || die "no private server at $SOCK (db.sh start)"
    local user="${acc}_hid" gdb="${db//_/\\_}" h
    {
        echo "DROP DATABASE IF EXISTS \`$db\`; CREATE DATABASE \`$db\` CHARACTER SET utf8mb4; USE \`$db\`;"
        cat "$HERE/schema/common.sql" "$HERE/schema/ver$fam.sql"
        for h in % localhost 127.0.0.1; do
            echo "CREATE USER IF NOT EXISTS '$user'@'$h'; ALTER USER '$user'@'$h' IDENTIFIED BY '$PASS';"
            echo "GRANT ALL PRIVILEGES ON \`$gdb\`.* TO '$user'@'$h'; GRANT PROCESS ON *.* TO '$user'@'$h';"
        done
    } | root
}

stop() {
    running || return 0
    local pid i
    pid=$(cat "$PIDF")
    kill "$pid"
    for i in $(seq 1 60); do
        kill -0 "$pid" 2>/dev/null || return 0
        sleep 0.5
    done
    die "server $pid did not stop"
}

case "$1" in
    start) [ $# = 1 ] || usage; start ;;
    create) [ $# = 4 ] || usage; create "$2" "$3" "$4" ;;
    stop) [ $# = 1 ] || usage; stop ;;
    *) usage ;;
esac
