#!/usr/bin/env bash
# One command that starts the program on this machine against the Business Central stand-in:
# PostgreSQL (installed and started when needed), the setup SQL with the stand-in's credentials,
# the stand-in on a loopback port, then the worker. Ctrl+C stops the worker and the stand-in.
# The stand-in's state is stubs/.run/bc-data.json (a copy of stubs/BusinessCentral/bc-data.json made
# on the first start); edit it while the program runs to see the change reach the warehouse. The
# remote log lands in stubs/.run/remote-log.jsonl, the e-mails in stubs/.run/outbox.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${BC_PORT:-5080}"
run="$PWD/stubs/.run"
bc="http://127.0.0.1:$port"
connection="Host=localhost;Port=5432;Database=bc2sql;Username=postgres;Password=postgres"

bash stubs/postgres.sh bc2sql
# The setup row carries the credentials of the shipped stand-in data (clientId, clientSecret).
PGPASSWORD=postgres psql -q -v ON_ERROR_STOP=1 -h localhost -U postgres -d bc2sql -f PostgreSQL/setup.sql
PGPASSWORD=postgres psql -q -v ON_ERROR_STOP=1 -h localhost -U postgres -d bc2sql -c "
  INSERT INTO bc2sql.tenant_setup (environment_code, client_id, client_secret, environment_name, aad_tenant_id)
  VALUES ('demo', 'bc2sql-demo-client', 'demo-secret', 'Production', 'demo-tenant')
  ON CONFLICT (environment_code) DO NOTHING;"

mkdir -p "$run/outbox"
[ -f "$run/bc-data.json" ] || cp stubs/BusinessCentral/bc-data.json "$run/bc-data.json"

for project in stubs/BusinessCentral WorkerService; do
  dotnet build --nologo "$project" >"$run/build.log" 2>&1 || { cat "$run/build.log"; exit 1; }
done
dotnet run --no-build --project stubs/BusinessCentral -- --urls "$bc" --DataFile "$run/bc-data.json" >"$run/stand-in.log" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null "$bc/" && break
  sleep 1
done

POSTMARK_OUTBOX="$run/outbox" dotnet run --no-build --project WorkerService -- \
  --ConnectionStrings:PostgreSql="$connection" \
  --BusinessCentral:LoginUrl="$bc/login/" \
  --BusinessCentral:ApiUrl="$bc/bc/v2.0/" \
  --RemoteLogUrl="$bc/remote-log" "$@"
