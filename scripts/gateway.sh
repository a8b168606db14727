#!/usr/bin/env bash
# Starts (in the background) or stops the gateway stand-in stubs/gateway/gateway.py on 127.0.0.1:${GATEWAY_PORT:-8091}.
# Usage: scripts/gateway.sh start|stop. Its pid is kept in run/gateway.pid, its output in run/gateway.log.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${GATEWAY_PORT:-8091}"
pidfile=run/gateway.pid
running() { [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; }
case "${1:-}" in
  start)
    running && { echo "gateway stand-in already running (pid $(cat "$pidfile"))"; exit 0; }
    mkdir -p run
    nohup python3 stubs/gateway/gateway.py "$port" >run/gateway.log 2>&1 &
    echo $! >"$pidfile"
    for _ in $(seq 50); do
      curl -s -o /dev/null "http://127.0.0.1:$port/control/client" && { echo "gateway stand-in on 127.0.0.1:$port (pid $(cat "$pidfile"))"; exit 0; }
      running || break
      sleep 0.2
    done
    echo "gateway stand-in did not start; see run/gateway.log" >&2; exit 1 ;;
  stop)
    running && kill "$(cat "$pidfile")"
    rm -f "$pidfile" ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
