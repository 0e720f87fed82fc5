#!/usr/bin/env bash
# Starts what the program needs on this machine: Debian's mosquitto broker on localhost:1883 and
# the MongoDB stand-in (stubs/MongoStandIn) on 127.0.0.1:27017, each only where it is not running.
set -e
export PATH="$PATH:/usr/sbin"
cd "$(dirname "$0")/.."

if ! command -v mosquitto >/dev/null; then
    apt-get update
    apt-get install -y mosquitto mosquitto-clients
fi
pgrep -x mosquitto >/dev/null || mosquitto -d

if ! (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null; then
    dotnet build stubs/MongoStandIn -o stubs/MongoStandIn/bin/out
    nohup dotnet stubs/MongoStandIn/bin/out/MongoStandIn.dll > stubs/MongoStandIn/bin/standin.log 2>&1 &
    for i in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null && break
        sleep 0.2
    done
fi
