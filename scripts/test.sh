#!/usr/bin/env bash
# Builds, starts the service with its database and gateway stand-in, runs the tests, stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build Norvorio.Payment.sln -nologo -v q
bash scripts/db.sh
trap 'bash scripts/stop.sh >/dev/null 2>&1 || true' EXIT
dotnet test tests/Norvorio.Payment.Tests/Norvorio.Payment.Tests.csproj --no-build -nologo
