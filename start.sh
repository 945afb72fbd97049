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
        dotnet build "$top/001_OBNELINScanfieldCalibratorDevice" -c $cfg -v q -nologo >&2
        # No panel stand-in yet: "null" leaves it out, as SFC.Init allows. The temperature
        # config, when absent, is written with the TLog20 type: start the tlog20 stand-in first.
        [ -f /home/sfc/Configs/TouchDisplayConfig.json ] || echo '{"TouchDisplay":null,"TouchDisplayPort":"/dev/ttyACM0"}' > /home/sfc/Configs/TouchDisplayConfig.json
        cd "$top/001_OBNELINScanfieldCalibratorDevice/bin/$cfg/net10.0"
        exec dotnet OBNELIN.ScanfieldCalibrator.Device.dll "$@" ;;
    discovery)
        dotnet build "$top/004_OBNELINScanfieldCalibratorDevice" -c $cfg -v q -nologo >&2
        exec dotnet "$top/004_OBNELINScanfieldCalibratorDevice/bin/$cfg/net10.0/OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer.dll" "$@" ;;
    assign)
        dotnet build "$top/007_AssignDS1820" -c $cfg -v q -nologo >&2
        exec dotnet "$top/007_AssignDS1820/bin/$cfg/net10.0/AssignDS1820.dll" "$@" ;;
    web)
        dotnet build "$top/003_OBNELIN" -c $cfg -v q -nologo >&2
        exec with-cmdline dotnet "$top/003_OBNELIN/bin/$cfg/net10.0/OBNELIN.ScanfieldCalibrator.WebInterface.dll" "$@" ;;
    tlog20)
        exec python3 "$top/stubs/tlog20/tlog20.py" "$@" ;;
    *) echo "usage: $0 device|discovery|assign|web|tlog20 [ARGS]" >&2; exit 2 ;;
esac
