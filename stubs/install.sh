#!/bin/sh
# Install step for running here: puts the stand-ins of the device's OS scripts in place and
# creates the device's folders and the touch panel's files. Used by start.sh and .ci/run.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p /home/sfc/Configs /home/sfc/Calibration /home/sfc/Logs /opt/OBNELIN/scripts /opt/OBNELIN/Webinterface /home/webuser
cp "$here"/os/*.sh /opt/OBNELIN/scripts/
cp "$here/../OBNELIN.ScanfieldCalibrator.WebInterface/user.config" /opt/OBNELIN/Webinterface/
cp -r "$here"/../OBNELIN.ScanfieldCalibrator.Device/touchdisplay /opt/OBNELIN/
chmod +x /opt/OBNELIN/scripts/*.sh "$here"/bin/*
