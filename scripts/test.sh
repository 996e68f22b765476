#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, makes the database, starts the site and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash scripts/setup-db.sh
dotnet build src/App_Code.csproj -v q -nologo
# The tests are served from a copy of the site that also holds their caller page.
export SITE_DIR=/tmp/proj-site
rm -rf "$SITE_DIR" && cp -r site "$SITE_DIR" && mkdir -p "$SITE_DIR/Tests" && cp -r tests/Pages "$SITE_DIR/Tests/Calls"
bash scripts/start.sh
dotnet test tests -nologo
