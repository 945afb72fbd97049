/*
 * Holds the frame grabber's capture settings: exposure, region offset and size, and colour mode,
 * with a default size of 1024 by 256 and a default exposure of 1000.
 */
namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class FrameGrabberConfig
    {
        public double ExposureTime { get; set; } = 1000.0;
        public int Width { get; set; } = 1024;
        public int Height { get; set; } = 256;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public bool ColorImage { get; set; } = true;

        public override string ToString()
        {
            return $"Exposure={ExposureTime}, Offset={OffsetX}/{OffsetY} Size={Width}/{Height}, ColorImage={ColorImage}";
        }
    }
}
