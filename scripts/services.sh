#!/usr/bin/env bash
# Starts what the program needs on this machine: Debian's mosquitto broker on localhost:1883,
# where it is not running.
set -e
export PATH="$PATH:/usr/sbin"
cd "$(dirname "$0")/.."

if ! command -v mosquitto >/dev/null; then
    apt-get update
    apt-get install -y mosquitto mosquitto-clients
fi
pgrep -x mosquitto >/dev/null || mosquitto -d
