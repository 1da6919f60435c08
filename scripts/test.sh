#!/usr/bin/env bash
# Builds all three parts, the examples and the tests, then runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build LorriRa.slnx -nologo -clp:ErrorsOnly

log=$(mktemp)
status=0
dotnet test LorriRa.slnx --no-build -nologo 2>&1 | tee "$log" || status=$?
# One closing line that any reader of the run understands.
grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1 |
  sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
rm -f "$log"
exit $status
