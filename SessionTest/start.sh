#!/bin/sh
# Serves the SessionTest site (this folder) at http://127.0.0.1:$SESSIONTEST_PORT/Default.aspx
# through fastcgi-mono-server4 and nginx, in the foreground; stopping this script stops both.
set -e
SITE=$(cd "$(dirname "$0")" && pwd)
PORT=${SESSIONTEST_PORT:-8080}
FCGI_PORT=${SESSIONTEST_FCGI_PORT:-$((PORT + 1))}
RUN=$(mktemp -d)
[ -f "$SITE/bin/SessionTest.dll" ] || dotnet build "$SITE/SessionTest.csproj" >/dev/null
sed -e "s|@PORT@|$PORT|; s|@FCGI_PORT@|$FCGI_PORT|; s|@SITE@|$SITE|; s|@RUN@|$RUN|g" "$SITE/nginx.conf" > "$RUN/nginx.conf"
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT &
FCGI=$!
nginx -c "$RUN/nginx.conf" &
NGINX=$!
trap 'kill $FCGI $NGINX 2>/dev/null; wait; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
wait
