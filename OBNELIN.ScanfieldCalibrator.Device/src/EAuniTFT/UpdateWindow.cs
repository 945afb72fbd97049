namespace OBNELIN.ScanfieldCalibrator.Device.EAuniTFT
{
    /// <summary>
    /// The update window is shown when the SLS SW is updated 
    /// </summary>
    internal class UpdateWindow : WindowsBase
    {
        /// <summary>
        /// Creates a new instance of the UpdateWindow
        /// </summary>
        /// <param name="parentWindowID">Window that was active before the new one was invoked</param>
        public UpdateWindow(UsbProtocol usbProtocol, int parentWindowID)
            : base(usbProtocol, parentWindowID)
        {
            // The window ID is kept so ClearWindow and later label calls target this screen rather
            // than the parent window.
            _windowID = CreateWindow(0xffa0a0, "", 0, 0);
            CreateLabel("Image will be installed", _windowID, 120, 140);
            CreateLabel("Do not turn off SFC!", _windowID, 130, 100);
        }

        /// <summary>
        /// Left empty on purpose so an asynchronous message cannot clear the update screen while
        /// the image is installed.
        /// </summary>
        public override void ClearWindow()
        {
            //otherwise we do not get out of the update screen again if there is an asynchronous message coming :-(
        }
    }
}
