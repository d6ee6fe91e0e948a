#!/bin/sh
# Readies this machine's printers: CUPS and libgdiplus from Debian's packages, the stand-in
# device (the jobfile backend) and two raw queues on it, Zebra and Brother_QL.
# Run as root; safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
missing=
for package in cups cups-client libgdiplus; do
    dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing
fi
install -m 0700 "$here/jobfile" /usr/lib/cups/backend/jobfile
scheduler_running() { lpstat -r | grep -q '^scheduler is running'; }
scheduler_running || cupsd
for second in $(seq 30); do
    scheduler_running && break
    sleep 1
done
for queue in Zebra Brother_QL; do
    lpadmin -p $queue -E -v jobfile:/$queue -m raw
done
