/*
 * Numeric entry page where the operator types into an edit field bound to a panel numeric
 * keyboard. OK copies that text onto the caller's button and returns to the parent window, while
 * Cancel returns without changing anything.
 */
using OBNELIN.ScanfieldCalibrator.Configuration;
using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    internal class NumericKeyboardWindows : WindowsBase
    {
        /// <summary>
        /// Id of the button whose text receives the entry; callers set it before activating this
        /// window.
        /// </summary>
        public int ButtonID { get; set; }
        
        private readonly int _btnCancel;
        private readonly int _btnOk;
        private readonly int _editText;

        /// <summary>
        /// Constructor of the active window
        /// </summary>
        /// <param name="usbProtocol"></param>
        /// <param name="parentWindowID"></param>
        public NumericKeyboardWindows(UsbProtocol usbProtocol, int parentWindowID) : base(usbProtocol, parentWindowID)
        {
            _windowID = CreateWindow(0x00EFEFEF, "", 0, 0);

            _btnCancel = CreateTouchButton("Cancel", 80, 40, _windowID, 10, 220);
            _btnOk = CreateTouchButton("OK", 80, 40, _windowID, 160, 220);
            int keyBoardNum = CreateNumericKeyboard(188, _windowID, 280, 10);

            // Bound to keyBoardNum so the panel keyboard types into this field.
            _editText = CreateEditText("", 230, 40, keyBoardNum, true, _windowID, 10, 155);
        }

        public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
        {

            if (rcvMsg.ID == _btnCancel)
            {
                ActivateParentWindow();
            }
            else if (rcvMsg.ID == _btnOk)
            {
                // The target button's text becomes the stored value, which its window later reads
                // back with GetText.
                SetText(ButtonID, GetText(_editText));
                ActivateParentWindow();
            }
        }
    }
}
