#!/bin/sh
# Stand-in for the device's /opt/OBNELIN/scripts/getNetinfo.sh: prints
# hostname|dhcp-or-static|address|netmask|gateway from the stand-in's own state file.
. "$(dirname "$0")/state.sh"
cat "$NETINFO"
