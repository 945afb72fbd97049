namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// Every framegrabber system used in the SFC needs to implement this interface.
    /// </summary>
    public interface IFrameGrabber : System.IDisposable
    {
        /// <summary>
        /// Camera Interface used with this framegrabber.
        /// </summary>
        ICamera Camera { get; set; }

        /// <summary>
        /// Framegrabber settings needed to process raw data from the camera.
        /// </summary>
        FrameGrabberConfig FrameGrabberConfig { get; }

        /// <summary>
        /// Early initialization of the framegrabber system
        /// Heavy initialization should be done in IFrameGrabber.Reset()
        /// </summary>
        void Init();

        /// <summary>
        /// Deinitialization of the framegrabber.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Heavy initialization of the framegrabber system
        /// </summary>
        void Reset();

        /// <summary>
        /// Request an image from the duo cam system.
        /// </summary>
        void RequestImage();

        /// <summary>
        /// Fetch an image from the camera.
        /// </summary>
        /// <returns>The fetched image.</returns>
        SfcBitmap FetchImage(int timeout);
    }
}
