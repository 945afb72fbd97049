/*
 * Shows a reboot notice: the constructor creates a window through the base class, then places two
 * text labels in it using the returned window ID.
 */
using System.IO.Ports;
using ZendeNia.CsInterface;

namespace OBNELIN.ScanfieldCalibrator.Device.EAuniTFT
{
    internal class RebootWindow : WindowsBase
    {
        public RebootWindow(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _windowID = CreateWindow(0x00FF9090, "", 0, 0);
            // Both labels take _windowID, so CreateWindow must run first.
            CreateLabel("Rebooting", _windowID, 185, 140);
            CreateLabel("Please wait!", _windowID, 180, 100);
        }

        public override void ClearWindow() {}
    }
}
