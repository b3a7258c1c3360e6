#!/usr/bin/env bash
# Starts the site: builds it, creates its database from the shipped schema when it is missing, and serves it
# with Mono's ASP.NET (mono-fastcgi-server4) behind nginx on 127.0.0.1:$PORT (default 8080) until stopped.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
SITE=$PWD/src/base/src
RUN=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit' INT TERM

dotnet build src/base/site.csproj -nologo -v q
[ -f "$SITE/App_Data/project865.db" ] || sqlite3 "$SITE/App_Data/project865.db" < "$SITE/App_Data/schema.sql"
sed -e "s#@PORT@#$PORT#g" -e "s#@SITE@#$SITE#g" -e "s#@RUN@#$RUN#g" src/base/nginx.conf > "$RUN/nginx.conf"

fastcgi-mono-server4 /applications=/:"$SITE" /socket=unix:"$RUN/mono.sock" &
nginx -p "$RUN" -e stderr -c "$RUN/nginx.conf" &
echo "The site: http://127.0.0.1:$PORT/pages/home/index/import.file.aspx"
wait
