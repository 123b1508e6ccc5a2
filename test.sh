#!/bin/bash
# Builds everything and runs all tests. Starts its own MariaDB for them (CaldeRel/db.sh) and
# stops it again; the forms run on a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build Projects.slnx
bash CaldeRel/db.sh start
trap 'bash CaldeRel/db.sh stop' EXIT
export MONO_IOMAP=all
set +e
xvfb-run -a dotnet test Projects.slnx --no-build 2>&1 | tee /tmp/calderel-test.log
status=${PIPESTATUS[0]}
# One closing line for all test projects: "N passed, N failed".
grep -hoE "Failed: +[0-9]+, Passed: +[0-9]+" /tmp/calderel-test.log |
    awk '{ f += $2; p += $4 } END { printf "%d passed, %d failed\n", p, f }'
exit $status
