namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Acquisition config
    /// </summary>
    public class AcquisitionConfig
    {
        /// <summary>
        /// Illumination
        /// </summary>
        public double Illumination { get; set; } = 1.0;

        /// <summary>
        /// Exposure time
        /// </summary>
        public double ExposureTime { get; set; }

        /// <summary>
        /// Image resolution
        /// </summary>
        public double Dpi { get; set; } = 600;

        /// <summary>
        /// Acquire whole maximum area
        /// </summary>
        public bool UseMaximumArea { get; set; } = true;

        /// <summary>
        /// Start and size values for field
        /// </summary>
        public double StartX { get; set; }
        /// <summary>
        /// Start and size values for field
        /// </summary>
        public double StartY { get; set; }
        /// <summary>
        /// Start and size values for field
        /// </summary>
        public double SizeX { get; set; }
        /// <summary>
        /// Start and size values for field
        /// </summary>
        public double SizeY { get; set; }

        /// <summary>
        /// Selects a colour rather than a monochrome capture and defaults to colour.
        /// </summary>
        public bool ColorImage { get; set; } = true;

        /// <summary>
        /// Lists every setting on one line. The start and size values appear even when
        /// UseMaximumArea is true, in which case they are not meant to apply.
        /// </summary>
        public override string ToString()
        {
            // Start and size are printed as X/Y pairs, e.g. "Start=10/20, Size=100/50".
            return $"Illumination={Illumination}, Exposure={ExposureTime}, Dpi={Dpi}, UseMaximumArea={UseMaximumArea}, Start={StartX}/{StartY}, Size={SizeX}/{SizeY}, ColorImage={ColorImage}";
        }
    }
}
