#!/usr/bin/env bash
# Builds the service, the tests and the stand-ins of stubs/, starts the stand-ins (SQL Server on
# 127.0.0.1:1433, integration server on 127.0.0.1:8090) with a fresh data folder, then
#   bash run.sh test   runs the tests and prints "N passed, N failed"
#   bash run.sh        runs the service under mono-service (Ctrl+C stops it)
set -u
cd "$(dirname "$0")"
dotnet build -nologo -v q -clp:ErrorsOnly stubs && dotnet build -nologo -v q -clp:ErrorsOnly tests || exit 1
data=$(mktemp -d)
dotnet stubs/bin/Debug/net10.0/stubs.dll "$data" src/pumaKIOSKService/schema.sql > "$data/stubs.log" 2>&1 &
stubs=$!
trap 'kill $stubs 2>/dev/null; rm -rf "$data"' EXIT
for port in 1433 8090; do
	for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
export LANG=tr_TR.UTF-8
if [ "${1:-}" = test ]; then
	mono "$(dotnet nuget locals global-packages -l | cut -d" " -f2)"xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/pumaKIOSKService.Tests.dll -noshadow | tee "$data/test.log"
	rc=${PIPESTATUS[0]}
	grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*" "$data/test.log" | tail -1 | awk -F'[:,] ' '{ print "Tests: " $2 - $6 " passed, " $6 + $4 " failed" }'
	exit $rc
fi
mono-service --no-daemon -d:src/pumaKIOSKService/bin/Debug/net48 -l:"$data/service.lock" pumaKIOSKService.exe
