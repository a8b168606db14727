#!/usr/bin/env bash
# web.sh start|stop: the service (folder Norvorio.Payment.WebServices) under fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx on 127.0.0.1:8080.
# Run files and logs go to /tmp/norvorio-web.
set -uo pipefail
cd "$(dirname "$0")/.."
WEB="$PWD/Norvorio.Payment.WebServices"
RUN=/tmp/norvorio-web

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -p "$WEB/" -c "$WEB/nginx.conf" -e "$RUN/nginx-error.log" -s stop 2>/dev/null
    if [ -f "$RUN/fastcgi.pid" ]; then
        kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
        for _ in $(seq 20); do kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || break; sleep 0.5; done
        kill -9 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
        rm -f "$RUN/fastcgi.pid"
    fi
    return 0
}

case "${1:-}" in
start)
    stop
    mkdir -p "$RUN"
    MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:9000 \
        /printlog=true /loglevels=Standard >"$RUN/fastcgi.log" 2>&1 &
    echo $! >"$RUN/fastcgi.pid"
    nginx -p "$WEB/" -c "$WEB/nginx.conf" -e "$RUN/nginx-error.log" || exit 1
    # The first request starts the application (several seconds under Mono).
    for _ in $(seq 120); do
        code=$(curl -s -o /dev/null -w '%{http_code}' -m 30 http://127.0.0.1:8080/swagger/docs/v1)
        [ "$code" = 200 ] && { echo "web: http://127.0.0.1:8080/"; exit 0; }
        sleep 1
    done
    echo "web: the service did not answer; see $RUN/fastcgi.log" >&2
    exit 1
    ;;
stop)
    stop
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
