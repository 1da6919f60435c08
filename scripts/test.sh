#!/usr/bin/env bash
# Builds all three parts, the examples and the tests, starts the hosts the tests run against
# (Azurite, moto's server), runs every test, then stops the hosts.
set -euo pipefail
cd "$(dirname "$0")/.."

# Azurite is pinned in stubs/package.json; moto comes from the machine's pip and its flask_cors
# from Debian.
debian_python=/usr/lib/python3/dist-packages
[ -x stubs/node_modules/.bin/azurite ] || npm ci --prefix stubs --no-audit --no-fund
python3 -c "import sys; sys.path.append('$debian_python'); import flask_cors" 2>/dev/null ||
  { apt-get update -qq && apt-get install -y -qq python3-flask-cors; }

dotnet build LorriRa.slnx -nologo -clp:ErrorsOnly

hosts=()
work=$(mktemp -d)
stop_hosts() { kill "${hosts[@]}" 2>/dev/null || true; wait "${hosts[@]}" 2>/dev/null || true; rm -rf "$work"; }
trap stop_hosts EXIT
(cd "$work" && exec "$OLDPWD/stubs/node_modules/.bin/azurite" --inMemoryPersistence --skipApiVersionCheck --silent) &
hosts+=($!)
python3 -c "import sys; sys.path.append('$debian_python'); from moto.server import main; main()" \
  -H 127.0.0.1 -p 5000 >"$work/moto.log" 2>&1 &
hosts+=($!)
for port in 10000 10001 10002 5000; do
  for _ in $(seq 120); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.5
  done
done
export AWS_ENDPOINT_URL=http://127.0.0.1:5000

log="$work/test.log"
status=0
dotnet test LorriRa.slnx --no-build -nologo 2>&1 | tee "$log" || status=$?
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1 || true)
stop_hosts >/dev/null 2>&1
# One closing line that any reader of the run understands.
echo "$summary" | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
exit $status
