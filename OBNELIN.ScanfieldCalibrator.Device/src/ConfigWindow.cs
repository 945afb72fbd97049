/*
 * Lets the operator view and change the host name and the IPv4 settings of the device through the
 * touch panel. OnUpdate reads the current settings from a shell script into _lastConfig and copies
 * them onto the buttons, whose texts then hold the edited values. The keyboard windows write into
 * those texts. On Save the texts are validated and compared with _lastConfig, setNetwork.sh is
 * called for each part that changed, and any change ends in the reboot window and an immediate
 * restart.
 */
using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;
using System;
using System.Text.RegularExpressions;
using System.Net;
using OBNELIN.ScanfieldCalibrator.Configuration;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    internal class ConfigWindow : WindowsBase
    {
        private readonly int _btnBack;
        private readonly int _btnSave;
        private readonly int _btnHostName;
        private readonly int _btnIp;
        private readonly int _btnNetMask;
        private readonly int _btnGateWay;

        private readonly int _labelError;
        private readonly int _btnDhcp;
        private readonly int _btnStatic;
        private readonly int _grpIp;

        private readonly NumericKeyboardWindows _numericKeyboard;
        private readonly AlphaNumericKeyboardWindow _alphaNumericKeyboard;

        /// <summary>
        /// Snapshot of the last getNetinfo.sh reply, split on '|' into host name, mode, IP, netmask
        /// and gateway in that order. Save compares against it so that unchanged values are not
        /// written again.
        /// </summary>
        private string[] _lastConfig;
        private readonly RebootWindow _rebootWindow;

        /// <summary>
        /// Constructor of the active window
        /// </summary>
        /// <param name="usbProtocol"></param>
        /// <param name="parentWindowID"></param>
        public ConfigWindow(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _windowID = CreateWindow(0x00EFEFEF, "", 0, 0);

            _btnBack = CreateTouchButton("Back", 80, 40, _windowID, 10, 220);
            _labelError = CreateLabel("", _windowID, 140, 230);
            _btnSave = CreateTouchButton("Save", 80, 40, _windowID, 390, 220);

            CreateLabel("HostName", _windowID, 10, 165);
            CreateLabel("IP Address", _windowID, 10, 115);
            CreateLabel("NetMask", _windowID, 10, 65);
            CreateLabel("GateWay", _windowID, 10, 15);

            _btnHostName = CreateTouchButton("<hostname>", 330, 40, _windowID, 140, 160);
            _btnIp = CreateTouchButton("0.0.0.0", 200, 40, _windowID, 140, 110);
            _btnNetMask = CreateTouchButton("0.0.0.0", 200, 40, _windowID, 140, 60);
            _btnGateWay = CreateTouchButton("0.0.0.0", 200, 40, _windowID, 140, 10);


            _btnStatic = CreateTouchButton("Static", 100, 40, _windowID, 370, 110);
            _btnDhcp = CreateTouchButton("DHCP", 100, 40, _windowID, 370, 60);

            // DHCP starts as the active radio button, and OnUpdate then selects whichever mode the
            // device reports.
            _grpIp = CreateButtonGroup(new[] { _btnDhcp, _btnStatic }, _btnDhcp, _windowID);

            // The keyboards and the reboot window get this window as parent, so leaving them
            // returns here.
            _numericKeyboard = new NumericKeyboardWindows(usbProtocol, _windowID);
            _alphaNumericKeyboard = new AlphaNumericKeyboardWindow(usbProtocol, _windowID);
            _rebootWindow = new RebootWindow(usbProtocol, _windowID);

            // Runs last because it writes into every widget created above.
            OnUpdate();
        }

        public override void OnUpdate()
        {
            // The reply needs at least five '|'-separated fields, otherwise the indexing below
            // throws IndexOutOfRangeException. Calling this again discards any unsaved edits on
            // the buttons.
            _lastConfig = SFC.ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|');

            SetText(_labelError, "");
            SetText(_btnHostName, _lastConfig[0]);

            // Only the exact text "dhcp" selects DHCP; any other mode value is shown as static
            // with editable address fields.
            if (_lastConfig[1] == "dhcp")
            {
                ActivateRadioButton(_grpIp, _btnDhcp);
                EnableButton(_btnIp, false);
                EnableButton(_btnNetMask, false);
                EnableButton(_btnGateWay, false);
            }
            else
            {
                ActivateRadioButton(_grpIp, _btnStatic);
                EnableButton(_btnIp, true);
                EnableButton(_btnNetMask, true);
                EnableButton(_btnGateWay, true);
            }
            // Address texts are filled in both modes, so switching to Static shows the current
            // values.
            SetText(_btnIp, _lastConfig[2]);
            SetText(_btnNetMask, _lastConfig[3]);
            SetText(_btnGateWay, _lastConfig[4]);
        }

        public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
        {
            if (rcvMsg.ID == _btnBack)
            {
                ActivateParentWindow();
            }
            else if (rcvMsg.ID == _btnSave)
            {
                // Each branch below that issues a change sets this flag, and one reboot then
                // covers all of those changes.
                var needReboot = false;

                if (GetActiveRadioButton(_grpIp) == _btnDhcp)
                {
                    // Choosing DHCP when the device already reports dhcp writes nothing and does
                    // not reboot.
                    if (_lastConfig[1] != "dhcp")
                    {
                        SFC.ExecuteShellCmd("sudo /opt/OBNELIN/scripts/setNetwork.sh dhcp");
                        needReboot = true;
                    }
                }
                else
                {
                    var newIp = GetText(_btnIp);
                    var netmask = GetText(_btnNetMask);
                    var gateway = GetText(_btnGateWay);
                    var addressesValid = false;

                    // Checks run in order and stop at the first failure, so only one message is
                    // shown. IPAddress.TryParse also accepts short forms such as "10.1" and IPv6
                    // text.
                    if (!IPAddress.TryParse(newIp, out _))
                    {
                        SetText(_labelError, "IP Address invalid");
                    }
                    else if (!IPAddress.TryParse(netmask, out _))
                    {
                        SetText(_labelError, "NetMask invalid");
                    }
                    else if (!string.IsNullOrEmpty(gateway) && !IPAddress.TryParse(gateway, out _))
                    {
                        SetText(_labelError, "GateWay invalid");
                    }
                    else
                    {
                        SetText(_labelError, "");
                        addressesValid = true;
                    }

                    if (addressesValid && (_lastConfig[1] != "static" || _lastConfig[2] != newIp || _lastConfig[3] != netmask || _lastConfig[4] != gateway))
                    {
                        SFC.ExecuteShellCmd($"sudo /opt/OBNELIN/scripts/setNetwork.sh static {newIp} {netmask} {gateway}");
                        needReboot = true;
                    }
                }

                var newHostName = GetText(_btnHostName);
                // The host name is handled independently of the address result. A valid name
                // change still reboots after an address error, and a name error replaces any
                // address message in the label.
                if (_lastConfig[0] != newHostName)
                {
                    // The pattern needs a letter or digit first, then only letters, digits, dots
                    // or hyphens, so "-host" and an empty text both fail.
                    if (newHostName != null && Regex.IsMatch(newHostName, "^[A-Za-z0-9][A-Za-z0-9.-]*$"))
                    {
                        SFC.ExecuteShellCmd("sudo /opt/OBNELIN/scripts/setNetwork.sh hostname " + newHostName);
                        needReboot = true;
                    }
                    else
                    {
                        SetText(_labelError, "HostName invalid");
                    }
                }

                // The reboot window is activated before the restart command so the panel shows it
                // while the system goes down.
                if (needReboot)
                {
                    ActivateWindow(_rebootWindow);
                    SFC.ExecuteShellCmd("sudo /sbin/shutdown -r now");
                }
            }
            else if (rcvMsg.ID == _btnHostName)
            {
                // ButtonID tells the keyboard which button text to overwrite on OK.
                _alphaNumericKeyboard.ButtonID = _btnHostName;
                ActivateWindow(_alphaNumericKeyboard);
            }
            else if (rcvMsg.ID == _btnStatic)
            {
                // Only the enabled state changes here; Save reads the mode from the button group.
                EnableButton(_btnIp, true);
                EnableButton(_btnNetMask, true);
                EnableButton(_btnGateWay, true);
            }
            else if (rcvMsg.ID == _btnDhcp)
            {
                EnableButton(_btnIp, false);
                EnableButton(_btnNetMask, false);
                EnableButton(_btnGateWay, false);
            }
            else if (rcvMsg.ID == _btnIp)
            {
                _numericKeyboard.ButtonID = _btnIp;
                ActivateWindow(_numericKeyboard);
            }
            else if (rcvMsg.ID == _btnNetMask)
            {
                _numericKeyboard.ButtonID = _btnNetMask;
                ActivateWindow(_numericKeyboard);
            }
            else if (rcvMsg.ID == _btnGateWay)
            {
                _numericKeyboard.ButtonID = _btnGateWay;
                ActivateWindow(_numericKeyboard);
            }
            else
            {
                base.OnPanelTouched(sender, rcvMsg);
            }
        }
    }
}
