#!/usr/bin/env bash
# Starts MariaDB (installed when missing) and the program on http://127.0.0.1:5000.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/mariadb.sh" cyrivel
cd "$here/001_CyrivelApi"
exec dotnet run --project Cyrivel.Api.csproj --urls http://127.0.0.1:5000
