using System;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// All device classes for the touch display have to implement this interface
    /// </summary>
    public interface ITouchDisplay : IDisposable
    {
        /// <summary>
        /// Initializes the serial connection
        /// </summary>
        /// <param name="portName"></param>
        void Init(string portName);

        /// <summary>
        /// Shuts the display down
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Updates the display
        /// </summary>
        void Update();

    }
}
