#!/usr/bin/env bash
# Stops what scripts/start.sh started (MariaDB keeps running).
cd "$(dirname "$0")/.."
bash scripts/web.sh stop
bash scripts/gateway.sh stop
