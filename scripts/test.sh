#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, makes the database, starts the site and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash scripts/setup-db.sh
dotnet build src/App_Code.csproj -v q -nologo
bash scripts/start.sh
dotnet test tests -nologo
