#!/bin/bash
# Starts one of the programs here with the stand-ins it needs (see README).
#   ./start.sh device        the device service (gRPC on 49184)
#   ./start.sh discovery ARGS the discovery server
#   ./start.sh assign        AssignDS1820
set -e
top="$(cd "$(dirname "$0")" && pwd)"
cfg=Release
sh "$top/stubs/install.sh"
export PATH="$top/stubs/bin:$PATH"
what="$1"; shift || true
case "$what" in
    device)
        dotnet build "$top/001_OBNELINScanfieldCalibratorDevice" -c $cfg -v q -nologo >&2
        # No logger stand-in yet: "null" leaves it out, as SFC.Init allows. The panel stand-in
        # runs with SFC_PANEL=1 (it ends with the service), else the panel is left out too.
        [ -f /home/sfc/Configs/TemperatureSensorConfig.json ] || echo '{"TemperatureController":null,"SerialNumbers":["","",""]}' > /home/sfc/Configs/TemperatureSensorConfig.json
        [ -f /home/sfc/Configs/TouchDisplayConfig.json ] || echo '{"TouchDisplay":null,"TouchDisplayPort":"/dev/ttyACM0"}' > /home/sfc/Configs/TouchDisplayConfig.json
        if [ -n "$SFC_PANEL" ]; then
            echo '{"TouchDisplay":"OBNELIN.ScanfieldCalibrator.Device.EAuniTFTTouchDisplay","TouchDisplayPort":"/dev/ttyACM0"}' > /home/sfc/Configs/TouchDisplayConfig.json
            python3 "$top/stubs/panel/panel.py" --port /dev/ttyACM0 --dir /tmp/sfc-panel &
            while [ ! -e /dev/ttyACM0 ]; do sleep 0.1; done
        fi
        cd "$top/001_OBNELINScanfieldCalibratorDevice/bin/$cfg/net10.0"
        exec dotnet OBNELIN.ScanfieldCalibrator.Device.dll "$@" ;;
    discovery)
        dotnet build "$top/004_OBNELINScanfieldCalibratorDevice" -c $cfg -v q -nologo >&2
        exec dotnet "$top/004_OBNELINScanfieldCalibratorDevice/bin/$cfg/net10.0/OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer.dll" "$@" ;;
    assign)
        dotnet build "$top/007_AssignDS1820" -c $cfg -v q -nologo >&2
        exec dotnet "$top/007_AssignDS1820/bin/$cfg/net10.0/AssignDS1820.dll" "$@" ;;
    *) echo "usage: $0 device|discovery|assign [ARGS]" >&2; exit 2 ;;
esac
