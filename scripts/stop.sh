#!/usr/bin/env bash
# Stops what scripts/start.sh started (the database keeps running).
cd "$(dirname "$0")/.."
