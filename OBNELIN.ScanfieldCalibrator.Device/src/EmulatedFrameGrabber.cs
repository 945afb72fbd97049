/*
 * Emulates a frame grabber whose only working member is FetchImage, which builds a new synthetic
 * 14640 x 14520 image on each call and ignores the timeout. The global imager's acquisition config
 * decides at fetch time whether the image has three interleaved channels or one.
 */
using System;

namespace OBNELIN.ScanfieldCalibrator.Device;

public sealed class EmulatedFrameGrabber : IFrameGrabber
{
    public ICamera? Camera { get; set; }
    public FrameGrabberConfig FrameGrabberConfig { get; private set; } = new();

    public void Dispose()
    {
    }

    public void Init()
    {
    }

    public void Shutdown()
    {
    }

    public void Reset()
    {
    }

    public void RequestImage()
    {
    }

    public SfcBitmap FetchImage(int timeout)
    {
        SfcBitmap image;
        // Colour case: a channel gets 255 wherever a 600 pixel band falls within each 1500 pixels.
        // The first byte follows diagonals (x + y), the second follows rows and the third follows
        // columns; all other bytes keep their value from creation.
        if (SFC.Instance.Imager.AcquisitionConfig.ColorImage)
        {
            image = new SfcBitmap(14640, 14520, 3);

            var size = 1500;
            var width = 600;

            for (var y = 0; y < 14520; y++)
            {
                for (var x = 0; x < 14640; x++)
                {
                    // Three bytes per pixel, row after row: x = 1, y = 1 gives 43920 + 3 = 43923.
                    var pos = y * 14640 * 3 + x * 3;

                    if ((x + y) % size < width)
                    {
                        image.Data[pos] = 255;
                    }

                    if (y % size < width)
                    {
                        image.Data[pos + 1] = 255;
                    }

                    if (x % size < width)
                    {
                        image.Data[pos + 2] = 255;
                    }
                }
            }
        }
        else
        {
            image = new SfcBitmap(14640, 14520, 1);

            // fill image with rectangles
            var random = new Random();
            // Single channel case: 1000 rectangles at random positions, each 0 to 999 pixels wide
            // and high, with values 0 to 254, later ones painting over earlier ones; the clip test
            // skips parts past the right or bottom edge.
            for (var n = 0; n < 1000; n++)
            {
                // fill rectangle of the size (w, h) with a given color on screen at position (x, y)
                var x = random.Next(14640);
                var y = random.Next(14520);
                var w = random.Next(1000);
                var h = random.Next(1000);
                var color = (byte)(random.Next(255));

                // fill the rectangle with the given color on the screen
                for (var i = x; i < x + w; i++)
                {
                    for (var j = y; j < y + h; j++)
                    {
                        // clip the rectangle to the screen
                        if (i >= 0 && i < 14640 && j >= 0 && j < 14520)
                        {
                            image.Data[j * 14640 + i] = color;
                        }
                    }
                }
            }
        }

        return image;
    }
}
