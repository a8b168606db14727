#!/usr/bin/env bash
# Builds and starts the service with its database and gateway stand-in, runs the tests, then stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
trap 'bash scripts/stop.sh >/dev/null 2>&1 || true' EXIT
bash scripts/start.sh
dotnet test tests/Norvorio.Payment.Tests/Norvorio.Payment.Tests.csproj -nologo
