#!/bin/bash
# Starts one of the programs here with the stand-ins it needs (see README).
#   ./start.sh device        the device service (gRPC on 49184)
#   ./start.sh discovery ARGS the discovery server
#   ./start.sh assign        AssignDS1820
#   ./start.sh web -p PORT   the web interface
#   ./start.sh tlog20 SERIAL=TEMP...  the TLog20 logger stand-in on /dev/ttyUSB0
set -e
top="$(cd "$(dirname "$0")" && pwd)"
cfg=Release
sh "$top/stubs/install.sh"
export PATH="$top/stubs/bin:$PATH"
what="$1"; shift || true
case "$what" in
    device)
        dotnet build "$top/OBNELIN.ScanfieldCalibrator.Device" -c $cfg -v q -nologo >&2
        # The stand-ins of the temperature logger and the touch panel, unless their ports exist;
        # they end with the service (this shell's PID once exec has made it the service).
        if [ ! -e /dev/ttyUSB0 ]; then
            python3 "$top/stubs/tlog20/tlog20.py" ${SFC_SENSORS:-28FF641E8A16=21.5 28FF0A2B3C4D=23.75 28FF99887766=19} </dev/null &
            tlog20=$!; (while kill -0 $$ 2>/dev/null; do sleep 1; done; kill $tlog20) &
        fi
        if [ ! -e /dev/ttyACM0 ]; then
            python3 "$top/stubs/panel/panel.py" --port /dev/ttyACM0 --dir /tmp/sfc-panel &
        fi
        while [ ! -e /dev/ttyUSB0 ] || [ ! -e /dev/ttyACM0 ]; do sleep 0.1; done
        cd "$top/OBNELIN.ScanfieldCalibrator.Device/bin/$cfg/net10.0"
        exec with-cmdline dotnet OBNELIN.ScanfieldCalibrator.Device.dll "$@" ;;
    discovery)
        dotnet build "$top/OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer" -c $cfg -v q -nologo >&2
        exec dotnet "$top/OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer/bin/$cfg/net10.0/OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer.dll" "$@" ;;
    assign)
        dotnet build "$top/AssignDS1820" -c $cfg -v q -nologo >&2
        exec dotnet "$top/AssignDS1820/bin/$cfg/net10.0/AssignDS1820.dll" "$@" ;;
    web)
        dotnet build "$top/OBNELIN.ScanfieldCalibrator.WebInterface" -c $cfg -v q -nologo >&2
        exec with-cmdline dotnet "$top/OBNELIN.ScanfieldCalibrator.WebInterface/bin/$cfg/net10.0/OBNELIN.ScanfieldCalibrator.WebInterface.dll" "$@" ;;
    tlog20)
        exec python3 "$top/stubs/tlog20/tlog20.py" "$@" ;;
    *) echo "usage: $0 device|discovery|assign|web|tlog20 [ARGS]" >&2; exit 2 ;;
esac
