# Stand-in helper for the device's OS scripts: where they keep their state instead of the
# real network, clock and power settings of this machine.
STATE_DIR="${SFC_STUB_STATE:-/tmp/sfc-stubs}"
NETINFO="$STATE_DIR/netinfo"
mkdir -p "$STATE_DIR"
[ -f "$NETINFO" ] || echo "sfc600-0001|dhcp|192.168.100.10|255.255.255.0|192.168.100.1" > "$NETINFO"
