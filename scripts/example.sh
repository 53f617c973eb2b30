#!/usr/bin/env bash
# Runs the example against the private PostgreSQL cluster, stopped after.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/db.sh start
trap 'bash scripts/db.sh stop' EXIT
dotnet run --project example/Example.csproj
