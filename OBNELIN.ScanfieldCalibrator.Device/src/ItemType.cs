/*
 * Enumerates the kinds of display element, from windows and labels to input controls and on-screen
 * keyboards.
 */
namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// Types of display elements
    /// </summary>
    public enum ItemType
    {
	    /// <summary>
	    /// Window is 0 and each later member is one higher, so reordering members renumbers them.
	    /// </summary>
	    Window,
        Label,
        Date,
        Clock,
        TouchButton,
        EditText,
        TextBox,
        ComboBox,
        SpinBox,
    	Bar,
    	RadioButton,
        ButtonGroup,
        KeyboardNumeric,
        KeyboardAlphaNumeric
    }
}
