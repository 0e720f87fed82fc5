#!/usr/bin/env bash
# Starts what the program needs on this machine: Debian's mosquitto broker on localhost:1883 and
# the MongoDB stand-in (stubs/MongoStandIn) on 127.0.0.1:27017, each only where it is not running.
set -e
export PATH="$PATH:/usr/sbin"
cd "$(dirname "$0")/.."

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
    for i in $(seq 100); do
        listening "$1" && return
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2
    return 1
}

# The tests restart the broker with pkill, from procps.
if ! command -v mosquitto >/dev/null || ! command -v pkill >/dev/null; then
    apt-get update
    apt-get install -y mosquitto mosquitto-clients procps
fi
listening 1883 || mosquitto -d
wait_for 1883

if ! listening 27017; then
    dotnet build stubs/MongoStandIn -o stubs/MongoStandIn/bin/out
    nohup dotnet stubs/MongoStandIn/bin/out/MongoStandIn.dll > stubs/MongoStandIn/bin/standin.log 2>&1 &
fi
wait_for 27017
