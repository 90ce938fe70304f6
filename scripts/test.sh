#!/usr/bin/env bash
# Builds everything and runs the tests against the local MariaDB (installed and started when missing).
# The job tests reach the outside services through the stand-in servers of stubs/, as the program does:
# each one not already listening is started here (working folder: a temporary one) and stopped at the end.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/mariadb.sh" cyrivel
work=$(mktemp -d)
pids=()
trap 'for p in "${pids[@]}"; do kill -- -"$p" 2>/dev/null || true; done' EXIT
for server in MongoServer:27017 SmtpServer:2525 ErpServer:5101; do
  name=${server%%:*} port=${server##*:}
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && continue
  dotnet build "$here/stubs/$name" -nologo -v q >/dev/null
  (cd "$work" && exec setsid dotnet run --no-build --project "$here/stubs/$name" >"$work/$name.log" 2>&1) &
  pids+=($!)
  for i in $(seq 1 60); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 1; done
done
dotnet test "$here/tests/Cyrivel.Tests/Cyrivel.Tests.csproj" -nologo
