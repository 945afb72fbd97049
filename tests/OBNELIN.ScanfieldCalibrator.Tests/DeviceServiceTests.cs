/*
 * Exercises the device service's RPCs over gRPC against one shared service. Its imager config has
 * sizes but no serial number. Because the fixture is shared, files uploaded and configs rewritten
 * by one test remain for the next while the class runs. Upload sends the file name first, then
 * each chunk as a payload message, then completes the stream and expects status 0. The classes
 * below the shared one each start their own service.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using OBNELIN.ScanfieldCalibrator.Rpc;
using Xunit;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>Jobs 1 to 7: the device service in recover mode (image 0, emulated hardware).</summary>
public class DeviceServiceTests : IClassFixture<DeviceServiceTests.Recover>
{
    public sealed class Recover : IDisposable
    {
        /// <summary>
        /// There is no SerialNumber here, so the service takes 0042 from the default hostname
        /// sfc600-0042 and writes it back into this file.
        /// </summary>
        public DeviceService Device { get; } = new(new() { ["ImagerConfig.json"] = "{\"SerialNumber\":\"0000\",\"SizeX\":254000,\"SizeY\":619760}" });
        public void Dispose() => Device.Dispose();
    }

    private readonly DeviceService _device;
    private SfcService.SfcServiceClient Client => _device.Client;

    public DeviceServiceTests(Recover recover) => _device = recover.Device;

    [Fact]
    public void SerialNumberIsTakenFromTheHostNameWhileTheConfigSaysNone()
    {
        Assert.Equal("0042", Client.GetSerialNumber(new Empty()).Name);
        Assert.Contains("\"SerialNumber\":\"0042\"", File.ReadAllText(DeviceService.ConfigFolder + "ImagerConfig.json"));
    }

    [Fact]
    public async Task SayHelloAnswersAndSayHellosStreamsFive()
    {
        Assert.Equal("Welcome Mr./Mrs. Ada", Client.SayHello(new HelloRequest { Name = "Ada" }).Message);

        using var call = Client.SayHellos(new HelloRequest { Name = "Ada" });
        var replies = new List<string>();
        while (await call.ResponseStream.MoveNext())
            replies.Add(call.ResponseStream.Current.Message);
        Assert.Equal(5, replies.Count);
        Assert.Equal("Wait a sec, Mr./Mrs. Ada...(#4)", replies[4]);
    }

    [Fact]
    public void AFailureReachesTheClientAsInternalWithTheExceptionAsJson()
    {
        // The empty name reaches the client as an Internal status. Its detail is the exception
        // serialised as JSON.
        var error = Assert.Throws<RpcException>(() => Client.SayHello(new HelloRequest { Name = "" }));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        var json = JObject.Parse(error.Status.Detail);
        Assert.Equal("Name must not be null or empty", (string?)json["Message"]);
        Assert.Equal("System.ArgumentException", (string?)json["ClassName"]);
    }

    private static async Task Upload(SfcService.SfcServiceClient client, string name, params byte[][] chunks)
    {
        using var call = client.UploadFile();
        await call.RequestStream.WriteAsync(new UploadFileRequest { FileInfo = new FileInfoMessage { Filename = name } });
        foreach (var chunk in chunks)
            await call.RequestStream.WriteAsync(new UploadFileRequest { Payload = new BinaryMessage { Data = ByteString.CopyFrom(chunk) } });
        await call.RequestStream.CompleteAsync();
        Assert.Equal(0, (await call.ResponseAsync).Status);
    }

    [Fact]
    public async Task UploadedFileDownloadsWithTheSameBytes()
    {
        // 50000 bytes plus 3 are sent in two chunks, so both the stored file and the downloaded
        // stream must equal their concatenation in that order.
        var first = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();
        var second = new byte[] { 1, 2, 3 };
        await Upload(Client, "test-upload.bin", first, second);
        Assert.Equal(first.Concat(second), File.ReadAllBytes("/home/sfc/Calibration/test-upload.bin"));

        using var call = Client.DownloadFile(new FileInfoMessage { Filename = "test-upload.bin" });
        var bytes = new List<byte>();
        while (await call.ResponseStream.MoveNext())
            bytes.AddRange(call.ResponseStream.Current.Data);
        Assert.Equal(first.Concat(second), bytes);
    }

    [Theory]
    [InlineData("../escape.bin")]
    [InlineData("/tmp/escape.bin")]
    [InlineData("sub/../../escape.bin")]
    public async Task PathsInFileNamesAreRefused(string name)
    {
        // Both the upload and a download of the same name must fail. The download only fails on
        // its first MoveNext, because a server-streaming call reports errors when it is read.
        var error = await Assert.ThrowsAsync<RpcException>(() => Upload(Client, name, new byte[] { 1 }));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        Assert.Contains("must not be absolute or relative path", error.Status.Detail);

        using var call = Client.DownloadFile(new FileInfoMessage { Filename = name });
        await Assert.ThrowsAsync<RpcException>(() => call.ResponseStream.MoveNext());
    }

    [Fact]
    public void ScanAreaIsTheConfiguredSize()
    {
        var area = Client.GetScanArea(new Empty());
        Assert.Equal(254000, area.SizeX);
        Assert.Equal(619760, area.SizeY);
    }

    [Fact]
    public async Task GreyImageIsAcquiredAndFetchedLineByLine()
    {
        // BitsPerPixel is left unset and the reply must use the 8-bit grey format, so each fetched
        // line is exactly Width bytes.
        var reply = Client.AcquireImage(new AcqRequest { Dpi = 600, StartX = 25400, StartY = 2540, SizeX = 76200, SizeY = 25400, Illumination = 0.5 });
        var metadata = reply.Metadata;
        Assert.Equal(600, metadata.DpiX);
        Assert.Equal(600, metadata.DpiY);
        Assert.Equal(25400, metadata.PositionX);
        Assert.Equal(2540, metadata.PositionY);
        Assert.Equal("Model: SFC600, SN: 0042, Hostname: sfc600-0042", metadata.Source);
        Assert.Equal(0x30803, metadata.PixelFormat); // Format8bppIndexed

        using var call = Client.FetchImage(new Empty());
        int lines = 0;
        while (await call.ResponseStream.MoveNext())
        {
            Assert.Equal(metadata.Width, call.ResponseStream.Current.Data.Length);
            lines++;
        }
        Assert.Equal(metadata.Height, lines);
    }
}

public class DeviceServiceStartTests
{
    [Fact]
    public async Task ServesAfterHomingAndEndsOnSigterm()
    {
        // No configs are given, so every json in the config folder is removed and only the two
        // null sensor configs are written before the start.
        var device = new DeviceService();
        Assert.Contains("RPC server started", device.Process.Output);
        Assert.Equal("Welcome Mr./Mrs. X", device.Client.SayHello(new HelloRequest { Name = "X" }).Message);
        // The channel is shut down before the process is stopped. Stop must then give 0, with both
        // shutdown messages in the output.
        await device.Channel.ShutdownAsync();
        Assert.Equal(0, device.Process.Stop());
        Assert.Contains("Imager has shut down gracefully", device.Process.Output);
        Assert.Contains("Terminating SFC. Bye", device.Process.Output);
    }
}

/// <summary>A refused acquisition: each case starts its own service.</summary>
public class AcquisitionWindowTests
{
    [Theory]
    [InlineData(-1, 25400, "must not be negative")]
    [InlineData(254000, 1, "exceeds scan area")]
    public void AWindowOutsideTheScanAreaIsRefused(double startX, double sizeX, string message)
    {
        // SizeX 254000 is the limit. StartX -1 is refused as negative, and StartX 254000 with
        // SizeX 1 ends at 254001, past the scan area.
        using var device = new DeviceService(new() { ["ImagerConfig.json"] = "{\"SizeX\":254000}" });
        var error = Assert.Throws<RpcException>(() => device.Client.AcquireImage(new AcqRequest { Dpi = 600, StartX = startX, SizeX = sizeX, SizeY = 25400 }));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        Assert.Contains(message, error.Status.Detail);
    }
}
