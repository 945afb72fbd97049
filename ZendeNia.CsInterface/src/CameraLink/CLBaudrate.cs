namespace ZendeNia.CsInterface.CameraLink
{
    /// <summary>
    /// Baud rates that may be set on a CL_SERIAL_API serial port.
    /// </summary>
    public enum CLBaudrate
    {
        /// <summary>
        /// Values are single bit flags rather than rates, for example BR_115200 is 16, and are
        /// passed to the driver unchanged.
        /// </summary>
        BR_9600 = 1,
        BR_19200 = 2,
        BR_38400 = 4,
        BR_57600 = 8,
        BR_115200 = 16,
        BR_230400 = 32,
        BR_460800 = 64,
        BR_921600 = 128,
    }
}
