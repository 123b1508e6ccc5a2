#!/bin/bash
# Starts CaldeRel on the display (DISPLAY) against the local MariaDB:
#   run.sh <app code> <account> <database>
# The server is started if it does not answer yet (db.sh start), and the database is made with the schema
# of the app code's family (52, 53: Ver3; else Ver2) and the account <account>_hid if they do not exist yet.
set -e
HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
[ $# = 3 ] || { echo "usage: run.sh <app code> <account> <database>" >&2; exit 1; }
bash "$HERE/db.sh" start
case "$1" in 52|53) family=3 ;; *) family=2 ;; esac
mariadb --no-defaults -h127.0.0.1 -u"$2_hid" -p'<ENCRYPTED_MYSQL_PASSWORD>' -e "SELECT 1 FROM repairlist" "$3" >/dev/null 2>&1 ||
    bash "$HERE/db.sh" create "$family" "$2" "$3"
cd "$HERE/bin/Debug/net48"
MONO_IOMAP=all exec mono CaldeRel.exe "$1" 127.0.0.1 "$2" "$3"
