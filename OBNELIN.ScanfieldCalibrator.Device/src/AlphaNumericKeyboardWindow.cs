/*
 * Builds a panel window with an alphanumeric keyboard, a text field and Cancel and OK buttons
 * through the base class's create calls. OK copies the edited text to the control whose ID is in
 * ButtonID, and both buttons return to the parent window.
 */
#pragma warning disable CS1591
using System.Diagnostics.CodeAnalysis;

namespace OBNELIN.ScanfieldCalibrator.Device;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal class AlphaNumericKeyboardWindow : WindowsBase
{
    private readonly int _btnCancel;
    private readonly int _btnOk;
    private readonly int _editText;
    /// <summary>
    /// Must be set before OK is pressed; it names the control that receives the text.
    /// </summary>
    public int ButtonID { get; set; }

    public AlphaNumericKeyboardWindow(UsbProtocol usbProtocol, int parentWindowID)
        : base(usbProtocol, parentWindowID)
    {
        _windowID = CreateWindow(0xEBEBEB, "", 0, 0); // 15461355

        _btnCancel = CreateTouchButton("Cancel", 80, 40, _windowID, 10, 220);
        _btnOk = CreateTouchButton("OK", 80, 40, _windowID, 390, 220);

        var keyboardID = CreateAlphanumericKeyboard(_windowID, 0, 0);

        _editText = CreateEditText("", 220, 40, keyboardID, true, _windowID, 130, 220);
    }

    public override void OnPanelTouched(object sender, ReceivedMsg rcvMsg)
    {
        if (rcvMsg.ID == _btnCancel)
        {
            ActivateParentWindow();
        }
        else if (rcvMsg.ID == _btnOk)
        {
            SetText(ButtonID, GetText(_editText));

            ActivateParentWindow();
        }
    }
}
