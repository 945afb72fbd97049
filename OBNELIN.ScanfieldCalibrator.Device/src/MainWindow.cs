using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;
using System.IO;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    // we use a WindowsBase subclass to create our main window with its children windows
    public class MainWindow : WindowsBase
    {
        /// <summary>
        /// sets in case of Recover Mode
        /// </summary>
        public static bool RecoverMode { get; private set; }

        /// <summary>
        /// Kept alongside the base class reference for the lifetime of the main window.
        /// </summary>
        private readonly UsbProtocol _usbProtocol;

        // the main window:
        //              variables associated to button and device labels ids

        private readonly int _btnInfo;
        private readonly int _btnTemp;
        private readonly int _btnConfig;

        // and sub windows.
        private readonly InfoWindow _infoWindow;
        private readonly TempWindow _tempWindow;
        private readonly ConfigWindow _configWindow;
        private readonly UpdateWindow _updateWindow;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="usbProtocol"></param>
        public MainWindow(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _usbProtocol = usbProtocol;

            // Macros and pictures are pushed to the panel before any window is created, because
            // windows below refer to them by name, such as "ObnelinLogo".
            SendFile("/opt/OBNELIN/touchdisplay/macro/Obnelin.emc", @"Obnelin/macro/Obnelin.emc");
            SendFile("/opt/OBNELIN/touchdisplay/macro/screen/ScreenMain.emc", @"Obnelin/macro/screen/ScreenMain.emc");
            SendFile("/opt/OBNELIN/touchdisplay/picture/ObnelinLogo.epg", @"Obnelin/picture/ObnelinLogo.epg");
            SendFile("/opt/OBNELIN/touchdisplay/picture/RecoverMode.epg", @"Obnelin/picture/RecoverMode.epg");
            SendFile("/opt/OBNELIN/touchdisplay/start.emc", @"Obnelin/start.emc");

            // copy start.emc to flash - at power up the grafictable checks whether a start.emc is found ... grfx_echo set-boot-datei Obnelin/start.emc
            SendFile("/opt/OBNELIN/touchdisplay/start.emc", @"start.emc");

        // set project....
        SetProject("Obnelin");

            // Image ID 0 selects the recover-mode background, making that mode visible on the
            // start screen.
            if (SFC.Instance.BootedImageID == 0)
            {
                RecoverMode = true;
                _windowID = CreateWindow(0xFFFFFF, "RecoverMode", 0, 70);
            }
            else
            {
                _windowID = CreateWindow(0xFFFFFF, "ObnelinLogo", 0, 70);
            }
            CreateDate(_windowID, 10, 240);
            CreateClock(_windowID, 370, 240);
            _btnInfo = CreateTouchButton("Info", 90, 40, _windowID, 160, 10);
            _btnTemp = CreateTouchButton("Temp", 90, 40, _windowID, 270, 10);
            _btnConfig = CreateTouchButton("Config", 90, 40, _windowID, 380, 10);

            // Subwindows take this window as parent, so their Back buttons return to the start
            // screen.
            _infoWindow = new InfoWindow(usbProtocol, _windowID);
            _tempWindow = new TempWindow(usbProtocol, _windowID);
            _configWindow = new ConfigWindow(usbProtocol, _windowID);
            _updateWindow = new UpdateWindow(usbProtocol, _windowID);

            // If the update marker file exists at start, the update screen is shown instead of the
            // start screen.
            if(IsUpdateOngoing())
            {
                ActivateWindow(_updateWindow);
            }
            else
            {
                ActivateWindow(this);
            }
        }

        /// <summary>
        /// An update is considered running exactly while /tmp/updateOngoing exists.
        /// </summary>
        private static bool IsUpdateOngoing()
        {
            return File.Exists("/tmp/updateOngoing");
        }

        public new void Shutdown()
        {
            base.Shutdown();
        }

        /// <summary>
        /// Periodic refresh: switches to the update screen once the marker appears, otherwise
        /// refreshes network data.
        /// </summary>
        public override void OnUpdate()
        {
            if(IsUpdateOngoing())
            {
                ActivateWindow(_updateWindow);
            }
            else
            {
                _configWindow.OnUpdate();
            }
            
        }

        /// <summary>
        /// handles the touch events of the main window buttons
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="rcvMsg"></param>
        public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
        {
            if (rcvMsg.ID == _btnInfo)
            {
                ActivateWindow(_infoWindow);
            }
            else if (rcvMsg.ID == _btnTemp)
            {
                // Refreshed before showing so the page starts with current temperatures and its
                // timer running.
                _tempWindow.OnUpdate();
                ActivateWindow(_tempWindow);
            }
            else if (rcvMsg.ID == _btnConfig)
            {
                // Reread so the page reflects the system, not edits abandoned with Back.
                _configWindow.OnUpdate();
                ActivateWindow(_configWindow); 
            }
            else
            {
                base.OnPanelTouched(sender, rcvMsg);
            }
        }


    }
}
