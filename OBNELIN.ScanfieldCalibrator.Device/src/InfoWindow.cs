/*
 * Read-only page showing the software version, the imager model and serial number, the maximum
 * scan size and the boot partition label. Each value is read once in the constructor from the
 * executing assembly and the configuration singletons. Back is the only touch it reacts to.
 */
using OBNELIN.ScanfieldCalibrator.Configuration;
using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;
using System;
using System.Reflection;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    internal class InfoWindow:WindowsBase
    {
        private readonly int _btnBack;

        private readonly int[] _labelInfo;

        /// <summary>
        /// Constructor of the active window
        /// </summary>
        /// <param name="usbProtocol"></param>
        /// <param name="parentWindowID"></param>
        public InfoWindow(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _windowID = CreateWindow(0x00EFEFEF, "", 0, 0);

            _btnBack = CreateTouchButton("Back", 80, 40, _windowID, 10, 220);

            CreateLabel("Software version", _windowID, 10, 165);
            CreateLabel("Serial number", _windowID, 10, 125);
            CreateLabel("Max. scan size", _windowID, 10, 85);
            CreateLabel("Boot partition", _windowID, 10, 45);

            _labelInfo = new int[4];
            _labelInfo[0] = CreateLabel(Assembly.GetExecutingAssembly().GetName().Version.ToString(), _windowID, 200, 165);
            _labelInfo[1] = CreateLabel(SFCConfig.Instance.ImagerConfig.Model + "-" + SFCConfig.Instance.ImagerConfig.SerialNumber, _windowID, 200, 125);
            
            // Scaling by 0.001 and casting truncates toward zero, so a SizeX of 150999 is shown as
            // 150mm.
            int sizeX = (int)(SFCConfig.Instance.ImagerConfig.SizeX * 0.001);
            int sizeY = (int)(SFCConfig.Instance.ImagerConfig.SizeY * 0.001);
            _labelInfo[2] = CreateLabel($"{sizeX}mm x {sizeY}mm", _windowID, 200, 85);

            // A null partition label is shown as an empty text.
            _labelInfo[3] = CreateLabel(SFC.Instance.PartitionLabel??"", _windowID, 200, 45);
        }


        public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
        {
            // Any other touch is ignored here and is not passed on to the base class.
            if(rcvMsg.ID == _btnBack)
            {
                ActivateParentWindow();
            }
        }
    }
}
