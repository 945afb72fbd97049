using System;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// Every camera system used in the SFC needs to implement this interface.
    /// </summary>
    public interface ICamera : IDisposable
    {
        /// <summary>
        /// Used to determine how many cameras can be mounted with this housing.
        /// </summary>
        int AvailableCamPorts { get; }

        /// <summary>
        /// Used to determine the maximum width of a single sided camera mount.
        /// </summary>
        int MaximumWidthPerCamPort { get;  }

        /// <summary>
        /// Early initialization of the camera system
        /// Heavy initialization should be done in ICamera.Reset()
        /// </summary>
        void Init();

        /// <summary>
        /// Shutdown the camera system to be able to reset it.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Heavy initialization of the camera system
        /// </summary>
        void Reset();

        /// <summary>
        /// Verify if a camera with specific properties have been discovered.
        /// </summary>
        /// <param name="serialIndex">The position in the recipe</param>
        /// <param name="modelID">The Model ID defined in the recipe</param>
        void CheckPresence(int serialIndex, int modelID);

        /// <summary>
        /// Enable or disable the camera illumination
        /// </summary>
        /// <param name="enable">is true if active</param>
        void EnableIllumination(bool enable);

        /// <summary>
        /// Sets the Illumination factor.
        /// <para>0 disables the illumination</para>
        /// <para> Valid values are 0.0 to 1.0</para>
        /// </summary>
        /// <param name="factor">The illumination factor.</param>
        void SetIllumination(double factor);

        /// <summary>
        /// Set the resolution for all cameras
        /// </summary>
        /// <param name="dpi">dots per inch</param>
         void SetResolution(double dpi);
    }
}
