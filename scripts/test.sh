#!/usr/bin/env bash
# Builds everything and runs the tests against the local MariaDB (installed and started when missing).
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/mariadb.sh" cyrivel
dotnet test "$here/tests/Cyrivel.Tests/Cyrivel.Tests.csproj" -nologo
