#!/bin/sh
# Stand-in for the device's /opt/OBNELIN/scripts/setEndOfInit.sh: records that the device
# service finished its initialisation.
. "$(dirname "$0")/state.sh"
echo "$(date '+%F %T') setEndOfInit.sh" >> "$STATE_DIR/log"
date '+%F %T' > "$STATE_DIR/endOfInit"
