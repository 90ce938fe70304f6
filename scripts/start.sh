#!/usr/bin/env bash
# Starts MariaDB (installed when missing) and the program on http://127.0.0.1:5000.
# The program runs from its build output (bin/Debug/net10.0, beside appsettings.json and Cyrivel.Api.dll.config),
# so the files it writes beside itself stay out of the sources and of git.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/mariadb.sh" cyrivel
dotnet build "$here/Cyrivel.Api/Cyrivel.Api.csproj" -nologo -v q
cd "$here/Cyrivel.Api/bin/Debug/net10.0"
exec dotnet Cyrivel.Api.dll --urls http://127.0.0.1:5000
