#!/usr/bin/env bash
# Builds and starts the service with its database and gateway stand-in, runs the tests, then stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
trap 'bash scripts/stop.sh >/dev/null 2>&1 || true' EXIT
bash scripts/start.sh
set +e
dotnet test tests/Norvorio.Payment.Tests/Norvorio.Payment.Tests.csproj -nologo | tee /tmp/norvorio-test.log
rc=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' /tmp/norvorio-test.log
exit "$rc"
