#!/usr/bin/env bash
# Builds everything and runs every test against the private PostgreSQL cluster, stopped after.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/db.sh start
trap 'bash scripts/db.sh stop' EXIT
dotnet build example/Example.csproj
dotnet test tests/MultiCase.Tests/MultiCase.Tests.csproj "$@"
