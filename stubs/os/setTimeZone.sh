#!/bin/sh
# Stand-in for the device's /opt/OBNELIN/scripts/setTimeZone.sh: keeps the zone in the
# stand-in's state, never changes this machine's clock.
. "$(dirname "$0")/state.sh"
[ -n "$1" ] || { echo "usage: $0 ZONE" >&2; exit 1; }
echo "$1" > "$STATE_DIR/timezone"
echo "$(date '+%F %T') setTimeZone.sh $*" >> "$STATE_DIR/log"
