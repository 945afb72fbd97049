/*
 * Plain field container describing one panel item: its kind and id, the window, button group and
 * keyboard it belongs to, its style numbers, state flags, text, position and size. It has no
 * behaviour, and every field is public and starts at its default.
 */
using OBNELIN.ScanfieldCalibrator.Device.EAuniTFT;
using System;
using System.Net.Sockets;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class ItemParameter
    {
        public ItemType Type; // button, label, window ...
        public int Id; // unique id
        public int BackgroundColor;
        public string Picture; // picture or widget file (epw, ewd, ewf extensions)
        public int DrawStyleNr;
        public int BackgroundStyleNr;
        public int TextStyleNr;
        public int ButtonStyleNr;
        public int WindowID;
        public int ButtonGroupID;
        public int KeyboardID;
        public bool ButtonDisabled;
        public bool Visibility;
        public bool RadioActive;
        public bool TextActive;
        public string Label;
        public int PosX;
        public int PosY;
        public int SizeX;
        public int SizeY;
    }
}
