#!/usr/bin/env bash
# Builds the service and serves it at http://127.0.0.1:PORT/ObneBex.asmx (PORT: first argument,
# default 8080) with fresh copies of the stand-ins' seed data in work/PORT. Ctrl-C stops it.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8080}"
work="$root/work/$port"
dotnet build "$root/src/ObneBex.csproj" -nologo -v q
rm -rf "$work"
mkdir -p "$work/eventlog"
cp "$root/stubs/ConfigurationManager/site.json" "$root/stubs/DirectoryServices/directory.ldif" "$work/"
export SMS_PROVIDER_STORE="$work/site.json" AD_DIRECTORY_STORE="$work/directory.ldif" MONO_EVENTLOG_TYPE="local:$work/eventlog"
sed -e "s|@PORT@|$port|; s|@FASTCGI@|$((port + 1))|; s|@WORK@|$work|g; s|@SITE@|$root/src|" "$root/nginx.conf" > "$work/nginx.conf"
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$((port + 1)) &
fastcgi=$!
nginx -c "$work/nginx.conf" -p "$work" &
nginx=$!
trap 'kill $fastcgi $nginx 2>/dev/null' EXIT
trap exit INT TERM
echo "Serving http://127.0.0.1:$port/ObneBex.asmx (event log: $work/eventlog)"
wait
