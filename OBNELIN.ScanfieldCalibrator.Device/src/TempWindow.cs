/*
 * Shows the readings of three temperature sensors named in the configuration and refreshes them
 * every ten seconds while the page is open. The constructor creates the name and value labels only
 * when exactly three locations are configured. OnUpdate reads once at once and then starts a
 * repeating timer, and Back stops that timer before returning to the parent.
 */
using OBNELIN.ScanfieldCalibrator.Configuration;
using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    internal class TempWindow : WindowsBase
    {
        private readonly int _btnBack;

        private readonly string[] _labelLocation;
        private readonly int[] _labelTemp;
        private System.Timers.Timer _tempTimer;

        /// <summary>
        /// Constructor of the active window
        /// </summary>
        /// <param name="usbProtocol"></param>
        /// <param name="parentWindowID"></param>
        public TempWindow(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _windowID = CreateWindow(0x00EFEFEF, "", 0, 0);

            _btnBack = CreateTouchButton("Back", 80, 40, _windowID, 10, 220);

            // With no sensor configuration, or any other number of locations, _labelLocation and
            // _labelTemp stay null and the page shows only the Back button.
            if (SFCConfig.Instance.TemperatureSensorConfig != null &&
                SFCConfig.Instance.TemperatureSensorConfig.Locations.Length == 3)
            {
                _labelLocation = SFCConfig.Instance.TemperatureSensorConfig.Locations;
                CreateLabel(_labelLocation[0], _windowID, 10, 165);
                CreateLabel(_labelLocation[1], _windowID, 10, 115);
                CreateLabel(_labelLocation[2], _windowID, 10, 65);

                _labelTemp = new int[3];
                _labelTemp[0] = CreateLabel("? °C", _windowID, 150, 165);
                _labelTemp[1] = CreateLabel("? °C", _windowID, 150, 115);
                _labelTemp[2] = CreateLabel("? °C", _windowID, 150, 65);
            }

        }

        public override void OnUpdate()
        {
            // update temp label if we have any
            if (_labelLocation != null && SFC.Instance.TemperatureController != null)
            {
                OnTimerUpdateTemperatures(null, null);
                // Elapsed is raised on a thread-pool thread, so later refreshes run apart from the
                // thread that called OnUpdate.
                _tempTimer = new System.Timers.Timer
                {
                    Interval = 10000,
                    AutoReset = true,
                    Enabled = false
                };
                _tempTimer.Elapsed += OnTimerUpdateTemperatures;
                _tempTimer.Start();
            }
        }

        public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
        {
            if (rcvMsg.ID == _btnBack)
            {
                // Stops and drops the timer created by the latest OnUpdate call.
                _tempTimer?.Stop();
                _tempTimer = null;
                ActivateParentWindow();
            }
        }

        private void OnTimerUpdateTemperatures(object source, System.Timers.ElapsedEventArgs e)
        {
            // Three matches the location count the constructor requires, and values print with two
            // decimals, so 23.456 shows as "23.46°C".
            for(int i=0; i < 3; ++i)
            {
                SetText(_labelTemp[i], $"{SFC.Instance.TemperatureController.GetTemp(_labelLocation[i]):0.00}°C");
            }
        }
    }
}
