#!/usr/bin/env bash
# Builds RouterServices and starts what it talks to here: the SQL Server stand-in, the ServiceTitan and eUC
# API stand-in and an SMTP server (aiosmtpd, mail kept in run/mail). Then "./run.sh test" runs the tests and
# "./run.sh start" runs the host; what was started is stopped when they end.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono > /dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2> /dev/null; then
    sudo=$([ "$(id -u)" = 0 ] || echo sudo)
    $sudo apt-get update
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete python3-aiosmtpd
fi
dotnet build RouterServices.slnx
mkdir -p run
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > run/sqlserver.log 2>&1 &
pids=$!
dotnet stubs/Apis/bin/Debug/net10.0/Apis.dll > run/apis.log 2>&1 &
pids="$pids $!"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox run/mail > run/smtp.log 2>&1 &
pids="$pids $!"
trap 'kill $pids 2> /dev/null' EXIT
for port in 1433 5080 2525; do
    for attempt in $(seq 60); do
        (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break
        sleep 1
    done
done
if [ "${1:-start}" = test ]; then
    ROUTER_MAILDIR="$PWD/run/mail" dotnet test tests/tests.csproj --no-build
else
    mono host/bin/Debug/net48/host.exe
fi
