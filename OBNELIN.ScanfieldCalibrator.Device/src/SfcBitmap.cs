namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class SfcBitmap
    {
        /// <summary>
        /// Each format packs an index into bits 0-7, the bit depth into bits 8-15 and flags above,
        /// so Format24bppRgb is 8 | 0x1800 | 0x20000 = 0x21808.
        /// </summary>
        public enum BitmapPixelFormat
        {
            Indexed      = 0x00010000, // Indicates that the pixel format contains indexed color data.
            Gdi          = 0x00020000, // Indicates that the pixel format contains color data that is compatible with GDI.
            Alpha        = 0x00040000, // Indicates that the pixel format contains alpha values.
            PAlpha       = 0x00080000, // Indicates that the pixel format is a pre-multiplied alpha format.
            Extended     = 0x00100000, // Indicates that the pixel format contains colors that are in an extended format (16 bits per channel). If this flag is not set, 8 bits per channel is assumed.
            Canonical    = 0x00200000, // Indicates that the pixel format is not in a specific order (e.g. RGB, BGR or CMYK).
            /// <summary>
            /// Undefined and DontCare share zero, so they compare equal.
            /// </summary>
            Undefined    = 0x00000000,
            DontCare     = 0x00000000,

            Format1bppIndexed    = 1    | (1 << 8) | Indexed | Gdi,
            Format4bppIndexed    = 2    | (4 << 8) | Indexed | Gdi,
            Format8bppIndexed    = 3    | (8 << 8) | Indexed | Gdi,
            Format16bppGrayScale = 4    | (16 << 8) | Extended,
            Format16bppRgb555    = 5    | (16 << 8) | Gdi,
            Format16bppRgb565    = 6    | (16 << 8) | Gdi,
            Format16bppArgb1555  = 7    | (16 << 8) | Alpha | Gdi,
            Format24bppRgb       = 8    | (24 << 8) | Gdi,
            Format32bppRgb       = 9    | (32 << 8) | Gdi,
            Format32bppArgb      = 10   | (32 << 8) | Alpha | Gdi | Canonical,
            Format32bppPArgb     = 11   | (32 << 8) | Alpha | Gdi | PAlpha,
            Format48bppRgb       = 12   | (48 << 8) | Extended,
            Format64bppArgb      = 13   | (64 << 8) | Alpha | Canonical | Extended,
            Format64bppPArgb     = 14   | (64 << 8) | Alpha | Extended | PAlpha,
            /// <summary>
            /// Max is one past the last index, not a packed format.
            /// </summary>
            Max                  = 15
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int BytesPerPixel { get; private set; }
        public BitmapPixelFormat PixelFormat { get; private set; } = BitmapPixelFormat.Format8bppIndexed;
        public byte[] Data { get; private set; }

        public SfcBitmap(int width, int height, int bytesPerPixel)
        {
            Width = width;
            Height = height;
            BytesPerPixel = bytesPerPixel;
            // Rows have no padding, so 640 x 480 x 3 gives 921,600 bytes; the int product must
            // stay within int.MaxValue.
            Data = new byte[Width * Height * bytesPerPixel];
            // Only 3 changes the format; any other value keeps the 8bpp indexed default.
            if(bytesPerPixel == 3)
            {
                PixelFormat = BitmapPixelFormat.Format24bppRgb;
            }
        }
    }
}
