/*
 * Runs a device service set up with the CIS camera, the frame grabber and the emulated motor. The
 * tests check what reaches the client and what the camera's register file holds. Image1 writes
 * that imager config, starts the service on root partition 4 and reads the stub's register file,
 * so each test can compare the settings it requested with the registers that were written.
 * CameraFrameGrabberTests shares one service and rebuilds every expected line from the stub's
 * pixel formula. CameraLinkTests drives the camera classes inside the test process.
 */
extern alias device;
using System.Runtime.InteropServices;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using OBNELIN.ScanfieldCalibrator.Rpc;
using Xunit;
using ZendeNia.CsInterface.CameraLink;
using MitsubishiKD6Camera = device::OBNELIN.ScanfieldCalibrator.Device.MitsubishiKD6Camera;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>
/// Jobs 11 and 12: the device service on image 1 with the CIS camera and the frame grabber behind
/// the native stand-ins stubs/libclsersis and stubs/libfglib5.
/// </summary>
public static class Image1
{
    public const string ImagerConfig = "{\"MotorController\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedMotorController\"," +
        "\"Camera\":\"OBNELIN.ScanfieldCalibrator.Device.MitsubishiKD6Camera\"," +
        "\"FrameGrabber\":\"OBNELIN.ScanfieldCalibrator.Device.SisoMicroEnableFrameGrabber\",\"SizeX\":254000}";

    /// <summary>
    /// Root partition 4 is passed on as SFC_ROOT_PARTITION. The optional environment is how a test
    /// turns on the stub's SFC_STUB_* switches before the start.
    /// </summary>
    public static DeviceService Start(Dictionary<string, string>? environment = null) =>
        new(new() { ["ImagerConfig.json"] = ImagerConfig }, 4, environment);

    /// <summary>The camera registers the stand-in keeps, "CMD ADDR" to value.</summary>
    public static Dictionary<string, string> Registers(DeviceService device) =>
        File.ReadAllLines(Path.Combine(device.Process.StubState, "cis-registers"))
            .Select(line => line.Split(' ')).ToDictionary(f => f[0] + " " + f[1], f => f[2]);
}

public class CameraFrameGrabberTests : IClassFixture<CameraFrameGrabberTests.Service>
{
    public sealed class Service : IDisposable
    {
        public DeviceService Device { get; } = Image1.Start();
        public void Dispose() => Device.Dispose();
    }

    /// <summary>
    /// The window column offset + x belongs to port B once it reaches this value, and its port B
    /// column then counts from zero here.
    /// </summary>
    private const int PortWidth = 7320; // MaximumWidthPerCamPort with interpolation
    private readonly DeviceService _device;

    public CameraFrameGrabberTests(Service service) => _device = service.Device;

    /// <summary>
    /// Each case gives dpi, colour, StartY and SizeY, then the expected line offset and width. In
    /// the first row the pitch is 25400 / 600 = 42.333 µm, so PositionY is (int)(7000 * 42.333) =
    /// 296333.
    /// </summary>
    [Theory]
    [InlineData(600, false, 296333, 25400, 7000, 600)] // 320 pixels on port A, 280 on port B
    [InlineData(600, true, 296333, 25400, 7000, 600)]
    [InlineData(300, false, 2540, 25400, 24, 304)] // port A only
    [InlineData(150, true, 0, 50800, 0, 304)]
    public async Task TheFetchedImageIsWhatTheGrabberDelivered(double dpi, bool colour, double startY, double sizeY, int offset, int width)
    {
        var pitch = 25400 / dpi;
        var metadata = _device.Client.AcquireImage(new AcqRequest
        {
            Dpi = dpi, StartX = 25400, StartY = startY, SizeX = 5080, SizeY = sizeY, Illumination = 0.5,
            BitsPerPixel = colour ? AcqRequest.Types.PixelType.Count24 : AcqRequest.Types.PixelType.Count8,
        }).Metadata;
        // The expected line count comes from the 5080 µm SizeX. At 600 dpi it is (int)(120 + 0.5)
        // - 2 = 118, at 300 dpi 58, and at 150 dpi 28.
        var height = (int)(5080 / pitch + 0.5) - 2;
        Assert.Equal((width, height, dpi, dpi, 25400.0), (metadata.Width, metadata.Height, metadata.DpiX, metadata.DpiY, metadata.PositionX));
        // PositionY is the offset in lines times the pitch, truncated. At 300 dpi an offset of 24
        // gives (int)(24 * 84.667) = 2032, not the requested 2540.
        Assert.Equal((int)(offset * pitch), metadata.PositionY);
        Assert.Equal(colour ? 0x21808 : 0x30803, metadata.PixelFormat); // Format24bppRgb, Format8bppIndexed
        Assert.Equal(dpi == 600 ? "00" : dpi == 300 ? "01" : "02", Image1.Registers(_device)["B2 0124"]);

        using var call = _device.Client.FetchImage(new Empty());
        var y = 0;
        while (await call.ResponseStream.MoveNext())
        {
            var line = call.ResponseStream.Current.Data.ToByteArray();
            var expected = new List<byte>();
            for (var x = 0; x < width; x++)
            {
                // The stand-in's pixel: column c of port p, line y, channel ch (0 = B, 1 = G, 2 = R).
                int p = offset + x >= PortWidth ? 1 : 0, c = offset + x - p * PortWidth;
                byte Channel(int ch) => (byte)(c + 3 * y + 85 * ch + 40 * p);
                // Colour lines carry R, G, B for each pixel. Grey lines carry one luminance byte
                // rounded by adding 0.5, so B 0, G 85, R 170 gives 101.225, stored as 101.
                if (colour)
                    expected.AddRange(new[] { Channel(2), Channel(1), Channel(0) });
                else
                    expected.Add((byte)(0.299 * Channel(2) + 0.587 * Channel(1) + 0.114 * Channel(0) + 0.5));
            }
            Assert.Equal(expected, line);
            y++;
        }
        Assert.Equal(height, y);
    }
}

/// <summary>Starts that end in an error, and a refused acquisition: each starts its own service.</summary>
public class CameraFrameGrabberStartTests
{
    [Fact]
    public void StartFindsTheBoardAndSetsTheTwoPortModuleUp()
    {
        using var device = Image1.Start();
        Assert.Contains("Detected CIS module 'KD6R617AX'", device.Process.Output);
        Assert.Contains("Successfully initialized frame grabber (@ board=0)", device.Process.Output);
        var registers = Image1.Registers(device);
        Assert.Equal("01", registers["B2 01A0"]); // external sync
        Assert.Equal("00", registers["B2 0120"]); // RGB base configuration
        Assert.Equal(("07", "07"), (registers["A2 0175"], registers["A2 0196"])); // dark and white correction
        Assert.Equal(("012C", "012C"), (registers["A2 010E"], registers["A2 0112"])); // illumination 0.5
        Assert.Equal("00", registers["B2 0124"]); // 600 dpi
    }

    [Theory]
    [InlineData("SFC_STUB_CIS_MODULES", "2", "Expected CIS module 'KD6R617AX', but detected CIS module 'KD6R309AX'")]
    [InlineData("SFC_STUB_CIS_SILENT", "1", "Failed to receive confirmation (echo): Expected to read 6 bytes from camera link, but only 0 were received")]
    [InlineData("SFC_STUB_FG_APPLETS", "Acq_SingleBaseLineRGB", "Unable to initialize framegrabber with applet='Acq_DualBaseLineRGB', board index=0")]
    public void AStartWithoutTheExpectedHardwareStopsWithAClearError(string setting, string value, string message)
    {
        // The DeviceService constructor throws a plain Exception carrying the process output when
        // "Homed Imager" never appears, and the stub-triggered error text is found in that output.
        // Assert.Throws needs that exact type.
        var error = Assert.Throws<Exception>(() => Image1.Start(new() { [setting] = value }));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void AResolutionOtherThan150300Or600IsRefusedWithTheCamerasMessage()
    {
        using var device = Image1.Start();
        var error = Assert.Throws<RpcException>(() => device.Client.AcquireImage(new AcqRequest { Dpi = 200, SizeX = 5080, SizeY = 25400 }));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        Assert.Contains("Cannot set resolution to 200dpi: only 150, 300 and 600 are supported", error.Status.Detail);
    }
}

/// <summary>The camera and its Camera Link serial port in the test process, on the stand-in libclsersis of the device's build.</summary>
public class CameraLinkTests
{
    /// <summary>
    /// Runs once, before this class is first used, and sends every native load for the CLSerial
    /// assembly to name + ".so" in the device project's build output. A resolver can be set only
    /// once per assembly.
    /// </summary>
    static CameraLinkTests() => NativeLibrary.SetDllImportResolver(typeof(CLSerial).Assembly, (name, _, _) => NativeLibrary.Load(
        Path.Combine(ProgramProcess.RepoRoot, "OBNELIN.ScanfieldCalibrator.Device", "bin", ProgramProcess.Configuration, "net10.0", name + ".so")));

    [Fact]
    public void WriteRefusesMoreBytesThanTheBufferHolds()
    {
        using var serial = new CLSerial();
        serial.Open(0);
        Assert.Throws<ArgumentException>(() => serial.Write(new byte[6], 2, 6));
    }

    [Fact]
    public void AnErrorCarriesTheLibrarysText()
    {
        using var serial = new CLSerial();
        Assert.Contains("Error Message: 'invalid serial port index", Assert.Throws<CLSerialException>(() => serial.Open(1)).Message);
    }

    [Fact]
    public void ResetKeepsTheDetectedTwoPortModule()
    {
        using var camera = new MitsubishiKD6Camera();
        // CheckPresence and Init come before Reset, so a module has already been detected whose
        // two ports Reset must keep.
        camera.CheckPresence(0, 617);
        camera.Init();
        camera.Reset();
        Assert.Equal(2, camera.AvailableCamPorts);
    }
}
