/*
 * Keeps a model of touch display widgets and replays it to the display over the USB protocol. Each
 * widget is appended by a static Create method to one list shared by all instances, and its id is
 * its 1-based position, so item n is _itemList[n - 1]. ActivateWindow records the active window id
 * and sends the commands for every item of that window. The setters always update the stored item
 * and send a command only when the item's window is the active one, so the stored state is what
 * gets drawn the next time a window is shown. Touch messages pass from a window down its chain of
 * sub windows.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.ScanfieldCalibrator.Device;

public class WindowsBase
{
    /// <summary>
    /// Shared by every instance. Each Create method appends and then returns the new Count, so an
    /// item's id is its index plus one; nothing here removes items, so ids stay stable.
    /// </summary>
    private static readonly List<ItemParameter> _itemList = new();
    /// <summary>
    /// Id of the window whose items ActivateWindow sent last; the setters compare an item's
    /// WindowID with it to decide whether to send a command at once.
    /// </summary>
    private static int _activeWindowID;
    /// <summary>
    /// Every constructed instance registers itself here, and Shutdown searches it for the instance
    /// showing the active window.
    /// </summary>
    private static readonly List<WindowsBase> _windows = new();
    private readonly UsbProtocol _usbProtocol;
    private readonly int _parentWindowID;
    /// <summary>
    /// Sub window last shown through ActivateWindow(WindowsBase); OnPanelTouched passes touch
    /// messages on to it.
    /// </summary>
    private WindowsBase? _subWindow = null;
    /// <summary>
    /// Not assigned in this class; ActivateWindow(WindowsBase) and Shutdown read it as the window
    /// item id this instance shows.
    /// </summary>
    protected int _windowID;

    public WindowsBase(UsbProtocol usbProtocol, int parentWindowID)
    {
        _usbProtocol = usbProtocol;
        _parentWindowID = parentWindowID;

        _windows.Add(this);
    }

    /// <summary>
    /// Stores the given window as the sub window before showing it, so later touch messages reach
    /// it through OnPanelTouched.
    /// </summary>
    protected void ActivateWindow(WindowsBase window)
    {
        _subWindow = window;
        ActivateWindow(_subWindow._windowID);
    }

    /// <summary>
    /// Shows the window id given at construction and leaves _subWindow unchanged, so touches still
    /// go to the last sub window.
    /// </summary>
    protected void ActivateParentWindow()
    {
        ActivateWindow(_parentWindowID);
    }

    /// <summary>
    /// Only the first registered instance whose window id equals the active one is cleared, through
    /// its own ClearWindow override; if none matches, nothing is sent.
    /// </summary>
    protected void Shutdown()
    {
        foreach (var window in _windows)
        {
            if (window._windowID == _activeWindowID)
            {
                window.ClearWindow();
                break;
            }
        }
    }

    public virtual void ClearWindow()
    {
        // clear child items by changing to wrong window id
        _usbProtocol.SendAndAck("#ODI -1\n", true);
    }


    public virtual void OnUpdate()
    {
    }

    /// <summary>
    /// A TQR message updates the stored radio state of the touched button before the message moves
    /// on, so GetActiveRadioButton agrees with the display. Each level of the sub window chain
    /// repeats the update, which sets the same state again.
    /// </summary>
    public virtual void OnPanelTouched(object? sender, ReceivedMsg rcvMsg)
    {
        if (rcvMsg.Cmd == "TQR")
        {
            UpdateActiveRadioButton(rcvMsg.ID);
        }

        _subWindow?.OnPanelTouched(sender, rcvMsg);
    }

    protected void SetProject(string name)
    {
        _usbProtocol.SendAndAck($"#XPS </{name}>\n", true);
        _usbProtocol.SendAndAck($"#MRN {name}\n", true);
    }

    /// <summary>
    /// Copies the whole source file as raw bytes through the reader's underlying stream, so no text
    /// decoding takes place, and hands the buffer to WriteFile.
    /// </summary>
    protected void SendFile(string srcFile, string destFile)
    {
        using var sr = new System.IO.StreamReader(srcFile);
        using var ms = new System.IO.MemoryStream();
        sr.BaseStream.CopyTo(ms);
        _usbProtocol.WriteFile(destFile, ms.ToArray(), true);
    }

    /// <summary>
    /// A window item gets no WindowID or Id here; the returned count after the add is the window id
    /// that ActivateWindow and the other Create methods take. With three items already stored, the
    /// new window is id 4.
    /// </summary>
    protected static int CreateWindow(int backgroundColor, string picture = "", int posX = 0, int posY = 0)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.Window, BackgroundColor = backgroundColor, Picture = picture, PosX = posX, PosY = posY });
        return _itemList.Count;
    }

    /// <summary>
    /// Id is set to Count + 1 before the add, so it equals the returned value; text style 11 is the
    /// one every text widget created here uses.
    /// </summary>
    protected static int CreateLabel(string label, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.Label, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, TextStyleNr = 11, Label = label });
        return _itemList.Count;
    }

    protected static int CreateDate(int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.Date, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, TextStyleNr = 11 });
        return _itemList.Count;
    }

    protected static int CreateClock(int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.Clock, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, TextStyleNr = 11 });
        return _itemList.Count;
    }

    protected static int CreateTouchButton(string label, int sizeX, int sizeY, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.TouchButton, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 9, Label = label, SizeX = sizeX, SizeY = sizeY });
        return _itemList.Count;
    }

    protected static int CreateRadioButton(string label, int sizeX, int sizeY, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.RadioButton, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 9, Label = label, SizeX = sizeX, SizeY = sizeY });
        return _itemList.Count;
    }

    /// <summary>
    /// The buttons must exist first, because each listed id indexes the list directly. Each
    /// button's ButtonGroupID is set to the group's id, and only the button whose id equals
    /// activeBtnId is marked active. Example: radio buttons 5 and 6, then this group as id 7, with
    /// activeBtnId 6: button 6 becomes active and 5 inactive.
    /// </summary>
    protected static int CreateButtonGroup(int[] buttons, int activeBtnId, int windowId)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.ButtonGroup, WindowID = windowId, Id = _itemList.Count + 1 });
        foreach (var id in buttons)
        {
            var param = _itemList[id - 1];
            param.ButtonGroupID = _itemList.Count;
            if (param.Id == activeBtnId)
            {
                param.RadioActive = true;
            }
            else
            {
                param.RadioActive = false;
            }
        }
        return _itemList.Count;
    }

    /// <summary>
    /// keyboardID links the field to a keyboard item for the assignment sent by ActivateWindow;
    /// active makes ActivateWindow send #SEA for it.
    /// </summary>
    protected static int CreateEditText(string label, int sizeX, int sizeY, int keyboardID, bool active, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.EditText, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 22, TextStyleNr = 11, Label = label, SizeX = sizeX, SizeY = sizeY, KeyboardID = keyboardID, TextActive = active });
        return _itemList.Count;
    }

    protected static int CreateTextBox(string label, int sizeX, int sizeY, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.TextBox, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 22, TextStyleNr = 11, Label = label, SizeX = sizeX, SizeY = sizeY });
        return _itemList.Count;
    }

    protected static int CreateComboBox(string[] labels, int sizeX, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.ComboBox, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 22, TextStyleNr = 11, Label = GetLabelsAsString(labels), SizeX = sizeX });
        return _itemList.Count;
    }

    protected static int CreateSpinBox(string[] labels, int sizeX, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.SpinBox, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 22, TextStyleNr = 11, Label = GetLabelsAsString(labels), SizeX = sizeX });
        return _itemList.Count;
    }

    protected static int CreateBar(int sizeX, int sizeY, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.Bar, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, DrawStyleNr = 22, BackgroundStyleNr = 1, SizeX = sizeX, SizeY = sizeY });
        return _itemList.Count;
    }

    protected static int CreateNumericKeyboard(int sizeX, int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.KeyboardNumeric, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, ButtonStyleNr = 9, SizeX = sizeX });
        return _itemList.Count;
    }

    protected static int CreateAlphanumericKeyboard(int windowId, int posX, int posY)
    {
        _itemList.Add(new ItemParameter { Type = ItemType.KeyboardAlphaNumeric, WindowID = windowId, PosX = posX, PosY = posY, Id = _itemList.Count + 1, ButtonStyleNr = 9 });
        return _itemList.Count;
    }

    /// <summary>
    /// An id outside the list throws ArgumentOutOfRangeException, and an id that is not a window
    /// item throws AccessViolationException. Order: #ODI 0 and the new active id come first, then
    /// background, optional picture and the window's items, then keyboard assignments, then text
    /// activation, so the later commands name items already sent.
    /// </summary>
    private void ActivateWindow(int windowId)
    {
        var param = _itemList[windowId - 1];
        if (param.Type != ItemType.Window)
        {
            throw new AccessViolationException("windowdId does not exist");
        }

        _usbProtocol.SendAndAck("#ODI 0\n", true);

        _activeWindowID = windowId;
        _usbProtocol.SendAndAck("#YCB 0\n", true);
        // X6 writes the colour as six hex digits after the literal $, so 0x00FF00 goes out as
        // $00FF00.
        _usbProtocol.SendAndAck($"#OBG ${param.BackgroundColor:X6}\n", true);
        if (param.Picture.Length > 0)
        {
            _usbProtocol.SendAndAck($"#PPP {param.Id},<P:picture/{param.Picture}.epg>,{param.PosX},{param.PosY},7\n", true);
        }

        // Only items whose WindowID equals this window are sent; items of other windows keep their
        // stored state for when their own window is shown.
        foreach (var item in _itemList)
        {
            if (item.WindowID == windowId)
            {
                if (item.Type == ItemType.Label)
                {
                    _usbProtocol.SendAndAck($"#SSP {item.Id},{item.TextStyleNr},{item.PosX},{item.PosY},7,\"{item.Label}\"\n", true);
                }
                else if (item.Type == ItemType.Date)
                {
                    // show date: day.month.year
                    _usbProtocol.SendAndAck($"#SDP {item.Id},{item.TextStyleNr},{item.PosX},{item.PosY},7,\" %D.%M.%2Y\";\n", true);
                }
                else if (item.Type == ItemType.Clock)
                {
                    // show time: hour:minute:second
                    _usbProtocol.SendAndAck($"#SDP {item.Id},{item.TextStyleNr},{item.PosX},{item.PosY},7,\" %h:%m:%s\";\n", true);
                }
                else if (item.Type == ItemType.TouchButton)
                {
                    _usbProtocol.SendAndAck($"#TBR {item.Id},{item.DrawStyleNr},\"{item.Label}\";\"{item.Label}\";{item.PosX},{item.PosY},7,{item.SizeX},{item.SizeY}\n", true);
                }
                else if (item.Type == ItemType.RadioButton)
                {
                    _usbProtocol.SendAndAck($"#TSP {item.Id},{item.DrawStyleNr},\"{item.Label}\";\"{item.Label}\";{item.PosX},{item.PosY},7,{item.SizeX},{item.SizeY}\n", true);
                }
                else if (item.Type == ItemType.ButtonGroup)
                {
                    // Collects every item whose ButtonGroupID is this group: buttons 5 and 6 in
                    // group 7 give #TRA 7,5,6. Then #TCS marks the stored active button.
                    var grpButtons = new StringBuilder();
                    foreach (var btn in _itemList)
                    {
                        if (btn.ButtonGroupID == item.Id)
                        {
                            grpButtons.Append($",{btn.Id}");
                        }
                    }
                    _usbProtocol.SendAndAck($"#TRA {item.Id}{grpButtons}\n", true);

                    foreach (var btn in _itemList)
                    {
                        if (btn.ButtonGroupID == item.Id && btn.RadioActive == true)
                        {
                            _usbProtocol.SendAndAck($"#TCS {btn.ButtonGroupID},{btn.Id}\n", true);
                        }
                    }
                }
                else if (item.Type == ItemType.Bar)
                {
                    _usbProtocol.SendAndAck($"#IBR {item.Id},{item.DrawStyleNr},{item.BackgroundStyleNr};{item.PosX},{item.PosY},7,{item.SizeX},{item.SizeY}\n", true);
                    if (item.Label != null)
                    {
                        _usbProtocol.SendAndAck($"#IVS {item.Id},{item.Label}\n", true);
                    }
                }
                else if (item.Type == ItemType.EditText)
                {
                    _usbProtocol.SendAndAck($"#SEP {item.Id},{item.DrawStyleNr},{item.PosX},{item.PosY},7,{item.SizeX},{item.SizeY},0,{item.TextStyleNr},5,0\n", true);
                    _usbProtocol.SendAndAck($"#SED {item.Id},\"{item.Label}\"\n", true);
                }
                else if (item.Type == ItemType.TextBox)
                {
                    _usbProtocol.SendAndAck($"#SBS {item.Id},{item.DrawStyleNr},20,{item.TextStyleNr},5,5,0\n", true);
                    _usbProtocol.SendAndAck($"#SBA {item.Id},1,\"Hello World 1\";\n", true);
                    _usbProtocol.SendAndAck($"#SBA {item.Id},2,\"Hello World 2\";\n", true);
                    _usbProtocol.SendAndAck($"#SBP {item.Id},{item.PosX},{item.PosY},7,{item.SizeX},{item.SizeY},0,10\n", true);
                }
                else if (item.Type == ItemType.ComboBox)
                {
                    _usbProtocol.SendAndAck($"#ECS {item.Id},0,{item.TextStyleNr},{item.DrawStyleNr},19,20\n", true);
                    _usbProtocol.SendAndAck($"#ECD {item.Id},\"{item.Label}\";\n", true);
                    _usbProtocol.SendAndAck($"#ECP {item.Id},{item.PosX},{item.PosY},7,0,{item.SizeX},5,5,2\n", true);
                }
                else if (item.Type == ItemType.SpinBox)
                {
                    _usbProtocol.SendAndAck($"#ESS {item.Id},1,{item.TextStyleNr},{item.DrawStyleNr},{item.DrawStyleNr}\n", true);
                    _usbProtocol.SendAndAck($"#ESD {item.Id},1,\"{item.Label}\";\n", true);
                    _usbProtocol.SendAndAck($"#ESP {item.Id},{item.PosX},{item.PosY},7,5,{item.SizeX},10,20,10\n", true);
                }
                else if (item.Type == ItemType.KeyboardNumeric)
                {
                    _usbProtocol.SendAndAck($"#KDB {item.Id},1,\"123\";\"456\";\"789\";\"0.\\8\"\n", true);
                    _usbProtocol.SendAndAck($"#KDS {item.Id},8,{item.ButtonStyleNr},\"<\"\n", true);
                    _usbProtocol.SendAndAck($"#KKP {item.Id},{item.ButtonStyleNr},{item.ButtonStyleNr},{item.PosX},{item.PosY},7,5,{item.SizeX}\n", true);
                }
                else if (item.Type == ItemType.KeyboardAlphaNumeric)
                {
                    _usbProtocol.SendAndAck($"#KDB {item.Id},1,\"qwertzuiop\";\"asdfghjkl\";\"yxcvbnm\";\"\\2\\2    \\8\\3\\3\";\n", true);
                    _usbProtocol.SendAndAck($"#KDB {item.Id},2,\"QWERTZUIOP\";\"ASDFGHJKL\";\"YXCVBNM\";\"\\1\\1    \\8\\3\\3\";\n", true);
                    _usbProtocol.SendAndAck($"#KDB {item.Id},3,\"1234567890\";\"@#_&-+()/\";\",*\\\"':;!?\";\"\\1\\1    \\8\\2\\2\";\n", true);
                    _usbProtocol.SendAndAck($"#KDS {item.Id},1,{item.ButtonStyleNr},\"a-z\"\n", true);
                    _usbProtocol.SendAndAck($"#KDS {item.Id},2,{item.ButtonStyleNr},\"A-Z\"\n", true);
                    _usbProtocol.SendAndAck($"#KDS {item.Id},3,{item.ButtonStyleNr},\"0-9 .!?\"\n", true);
                    _usbProtocol.SendAndAck($"#KDS {item.Id},8,{item.ButtonStyleNr},\"<\"\n", true);
                    // The alphanumeric keyboard uses fixed position and width values, not the
                    // item's PosX, PosY or SizeX.
                    _usbProtocol.SendAndAck($"#KKP {item.Id},{item.ButtonStyleNr},{item.ButtonStyleNr},5,5,7,3,475\n", true);
                }

                // Disabled and hidden flags are sent after the item is created so they apply to
                // it; Visibility holds the inverse of the value given to SetVisibility, so true
                // means the item was asked to be hidden.
                if (item.ButtonDisabled == true)
                {
                    _usbProtocol.SendAndAck($"#TCE 0,{item.Id}\n", true);
                }

                if (item.Visibility == true)
                {
                    _usbProtocol.SendAndAck($"#OVI 0,{item.Id}\n", true);
                }
            }
        }

        // Edit texts are matched to a keyboard by KeyboardID across the whole list, not only in
        // this window: keyboard 9 with edit texts 10 and 11 linked gives #SEK 9,10,11 and #TID
        // 1,10,11.
        foreach (var widget in _itemList)
        {
            if (widget.WindowID == windowId &&
                (widget.Type == ItemType.KeyboardNumeric || widget.Type == ItemType.KeyboardAlphaNumeric))
            {
                // assign the keyboard to its edit texts
                var editTextIDs = new StringBuilder();
                foreach (var item in _itemList)
                {
                    if (item.Type == ItemType.EditText && widget.Id == item.KeyboardID)
                    {
                        editTextIDs.Append($",{item.Id}");
                    }
                }
                _usbProtocol.SendAndAck($"#SEK {widget.Id}{editTextIDs}\n", true);
                _usbProtocol.SendAndAck($"#TID 1{editTextIDs}\n", true);
            }
        }

        // Edit texts flagged active, at creation or through ActivateEditText, are activated last,
        // after their keyboards are assigned.
        foreach (var item in _itemList)
        {
            if (item.WindowID == windowId && item.TextActive == true)
            {
                _usbProtocol.SendAndAck($"#SEA {item.Id}\n", true);
            }
        }
    }

    /// <summary>
    /// Returns the first active button of the group, or 0 when none is active; 0 cannot be a real
    /// id because ids start at 1.
    /// </summary>
    protected static int GetActiveRadioButton(int groupId)
    {
        foreach (var radioBtn in _itemList)
        {
            if (groupId == radioBtn.ButtonGroupID && radioBtn.RadioActive == true)
            {
                return radioBtn.Id;
            }
        }
        return 0;
    }

    /// <summary>
    /// Updates every member of the group in the stored list, but sends #TCS only when the chosen
    /// button is on the active window; a btnId outside the group leaves all members inactive.
    /// </summary>
    protected void ActivateRadioButton(int groupId, int btnId)
    {
        foreach (var radioBtn in _itemList)
        {
            if (groupId == radioBtn.ButtonGroupID)
            {
                if (btnId == radioBtn.Id)
                {
                    radioBtn.RadioActive = true;
                    if (radioBtn.WindowID == _activeWindowID)
                    {
                        _usbProtocol.SendAndAck($"#TCS {groupId},{btnId}\n", true);
                    }
                }
                else
                {
                    radioBtn.RadioActive = false;
                }
            }
        }
    }

    /// <summary>
    /// Deactivating sends #SEA 0 with the item's KeyboardID rather than its own id.
    /// </summary>
    protected void ActivateEditText(int id, bool activate)
    {
        var item = _itemList[id - 1];

        item.TextActive = activate;

        if (item.WindowID == _activeWindowID)
        {
            if (item.TextActive == true)
            {
                _usbProtocol.SendAndAck($"#SEA {item.Id}\n", true);
            }
            else
            {
                _usbProtocol.SendAndAck($"#SEA 0,{item.KeyboardID}\n", true);
            }
        }
    }


    /// <summary>
    /// The display command runs on a thread-pool task that is not awaited. It can be sent after
    /// this method returns, in no fixed order with other commands; the stored flag is set first and
    /// is what ActivateWindow replays.
    /// </summary>
    protected void EnableButton(int id, bool enable)
    {
        var item = _itemList[id - 1];

        item.ButtonDisabled = !enable;

        if (item.WindowID == _activeWindowID)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                if (item.ButtonDisabled)
                {
                    _usbProtocol.SendAndAck($"#TCE 0,{id}\n", true);
                }
                else
                {
                    _usbProtocol.SendAndAck($"#TCE 1,{id}\n", true);
                }
            });
        }
    }

    /// <summary>
    /// The stored value is the inverse of visible: visible false stores true and sends #OVI 0,
    /// visible true sends #OVI 1.
    /// </summary>
    protected void SetVisibility(int id, bool visible)
    {
        var item = _itemList[id - 1];

        item.Visibility = !visible;

        if (item.WindowID == _activeWindowID)
        {
            if (item.Visibility == true)
            {
                _usbProtocol.SendAndAck($"#OVI 0,{id}\n", true);
            }
            else
            {
                _usbProtocol.SendAndAck($"#OVI 1,{id}\n", true);
            }
        }
    }

    /// <summary>
    /// Reads the text from the display, not the stored Label, with one synchronous request and the
    /// reply's Value2. Items on other windows and other types return an empty string.
    /// </summary>
    protected string GetText(int id)
    {
        var item = _itemList[id - 1];

        if (item.WindowID == _activeWindowID)
        {
            if (item.Type == ItemType.Label || item.Type == ItemType.TouchButton || item.Type == ItemType.EditText)
            {
                return _usbProtocol.SendAndReceiveSync($"#VSO {item.Id},{item.Id}\n#VSA {item.Id}\n").Value2;
            }
        }
        return "";
    }

    protected void SetText(int id, string label)
    {
        var item = _itemList[id - 1];

        item.Label = label;

        if (item.WindowID == _activeWindowID)
        {
            if (item.Type == ItemType.Label)
            {
                _usbProtocol.SendAndAck($"#SSC {item.Id},\"{item.Label}\"\n", true);
            }
            else if (item.Type == ItemType.TouchButton)
            {
                _usbProtocol.SendAndAck($"#TCL {item.Id},\"{item.Label}\"\n", true);
            }
            else if (item.Type == ItemType.EditText)
            {
                // clear text field
                var textLength = GetText(item.Id).Length;
                // Erases the field first by sending one \8 sequence per character now shown (a
                // text of length 4 sends four), then sends the new label.
                var eraseTextCmd = new StringBuilder();
                for (var i = 0; i < textLength; i++)
                {
                    eraseTextCmd.Append("\\8");
                }

                _usbProtocol.SendAndAck($"#SEC {item.Id},{eraseTextCmd}\n", true);
                _usbProtocol.SendAndAck($"#SEC {item.Id},\"{item.Label}\"\n", true);
            }
        }
    }

    /// <summary>
    /// Stores the labels joined with '|' and resends them only for a combo or spin box on the
    /// active window.
    /// </summary>
    protected void SetBoxText(int id, string[] labels)
    {
        var item = _itemList[id - 1];

        item.Label = GetLabelsAsString(labels);

        if (item.WindowID == _activeWindowID)
        {
            if (item.Type == ItemType.ComboBox)
            {
                _usbProtocol.SendAndAck($"#ECD {item.Id},\"{item.Label}\";\n", true);
            }
            else if (item.Type == ItemType.SpinBox)
            {
                _usbProtocol.SendAndAck($"#ESD {item.Id},1,\"{item.Label}\";\n", true);
            }
        }
    }

    protected void SetBarValue(int id, int value)
    {
        var item = _itemList[id - 1];

        // Kept as the label, so a window shown later draws the bar with this value.
        item.Label = value.ToString();

        // Only a bar on the active window gets #IVS; other item types still have their Label
        // overwritten with the number.
        if (item.WindowID == _activeWindowID && item.Type == ItemType.Bar)
        {
            _usbProtocol.SendAndAck($"#IVS {item.Id},{value}\n", true);
        }
    }

    /// <summary>
    /// Puts '|' between entries: ["1", "2", "3"] gives "1|2|3", and an empty array gives an empty
    /// string.
    /// </summary>
    private static string GetLabelsAsString(string[] labels)
    {
        var items = new StringBuilder();
        if (labels.Length > 0)
            items.Append(labels[0]);

        for (var i = 1; i < labels.Length; i++)
        {
            items.Append('|');
            items.Append(labels[i]);
        }
        return items.ToString();
    }

    /// <summary>
    /// Changes stored state only and sends nothing. An item with ButtonGroupID 0 or less is left
    /// alone; otherwise every other member of its group is cleared and it is marked active. An id
    /// outside the list throws.
    /// </summary>
    private static void UpdateActiveRadioButton(int btnId)
    {
        var item = _itemList[btnId - 1];

        if (item.ButtonGroupID > 0)
        {
            foreach (var param in _itemList)
            {
                if (item.ButtonGroupID == param.ButtonGroupID && item.Id != param.Id)
                {
                    param.RadioActive = false;
                }
            }
            item.RadioActive = true;
        }
    }
}
