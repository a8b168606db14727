#!/usr/bin/env bash
# Builds and starts the service: MariaDB with the schema and seed, the gateway stand-in,
# fastcgi-mono-server4 serving the web folder and nginx in front of it.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash scripts/setup.sh
dotnet build Norvorio.Payment.sln -nologo -v q
bash scripts/db.sh
bash scripts/gateway.sh start
bash scripts/web.sh start
echo "Norvorio.Payment is up at http://127.0.0.1:8080/"
