#!/bin/sh
# Stand-in for the device's /opt/OBNELIN/scripts/setNetwork.sh: "dhcp", "static IP MASK GW" or
# "hostname NAME" change the stand-in's state file only, never this machine's network.
. "$(dirname "$0")/state.sh"
IFS='|' read -r name mode addr mask gw < "$NETINFO"
case "$1" in
    dhcp) mode=dhcp ;;
    static) mode=static; addr="$2"; mask="$3"; gw="$4" ;;
    hostname) name="$2" ;;
    *) echo "usage: $0 dhcp | static IP MASK GW | hostname NAME" >&2; exit 1 ;;
esac
echo "$name|$mode|$addr|$mask|$gw" > "$NETINFO"
echo "$(date '+%F %T') setNetwork.sh $*" >> "$STATE_DIR/log"
