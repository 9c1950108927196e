#!/usr/bin/env bash
# Builds, starts the service on a free port with fresh copies of the seed data,
# runs the tests against it and stops the service, also when a test fails.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export OBNEBEX_URL="http://127.0.0.1:$port/ObneBex.asmx" OBNEBEX_WORK="$root/work/$port"
mkdir -p "$root/work"
"$root/start.sh" "$port" > "$root/work/service-$port.log" 2>&1 &
service=$!
trap 'kill $service; wait $service || true' EXIT
for i in $(seq 120); do curl -sf -o /dev/null "$OBNEBEX_URL" && break; sleep 1; done
dotnet test "$root/tests" -nologo
