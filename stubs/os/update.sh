#!/bin/sh
# Stand-in for the device's update step (update.sh PACKAGE PROGRESSFILE): checks the bzip2 package and
# unpacks it into a scratch folder instead of installing it, writes progress 1..100 (or a negative value and
# the error) to PROGRESSFILE, logs to /home/sfc/Logs/sfc.update.log, records the reboot request via sudo and
# removes /tmp/updateOngoing as the reboot would.
pkg="$1"; progress="$2"; log=/home/sfc/Logs/sfc.update.log
echo 1 > "$progress"
work="$(mktemp -d)"
if ! bzip2 -dc "$pkg" > "$work/package" 2> "$work/error"; then
    msg="$(basename "$pkg") is not a valid update package: $(head -n 1 "$work/error")"
    echo "-1 $msg" > "$progress"
    echo "$(date '+%F %T') Update failed: $msg" >> "$log"
    rm -rf "$work" /tmp/updateOngoing
    exit 1
fi
for p in 25 50 75; do sleep 0.3; echo $p > "$progress"; done
echo "$(date '+%F %T') Update with $(basename "$pkg") ($(wc -c < "$work/package") bytes) installed, rebooting" >> "$log"
rm -rf "$work"
echo 100 > "$progress"
sudo /sbin/shutdown -r now
rm -f /tmp/updateOngoing
