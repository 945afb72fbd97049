/*
 * Runs motor controllers against python stub processes that print each command they execute. A
 * controller runs either inside a device service scanning an emulated camera, or as an object
 * created in the test process. MotorStandIn starts a stub, gathers its output lines under a lock
 * and takes the stub's address from its first line. AssertSaw then checks that commands arrived in
 * a given order. Start writes an imager config naming the controller with the emulated camera and
 * grabber, plus the controller's settings file when settings are given.
 */
extern alias device;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using OBNELIN.ScanfieldCalibrator.Rpc;
using Xunit;
using AerotechConfig = device::OBNELIN.ScanfieldCalibrator.Device.AerotechConfig;
using AerotechMotorController = device::OBNELIN.ScanfieldCalibrator.Device.AerotechMotorController;
using TechnosoftConfig = device::OBNELIN.ScanfieldCalibrator.Device.TechnosoftConfig;
using TechnosoftMotorController = device::OBNELIN.ScanfieldCalibrator.Device.TechnosoftMotorController;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>A motor controller stand-in of stubs/ started as a process; it prints each command it executes.</summary>
public sealed class MotorStandIn : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Output { get { lock (_output) return _output.ToString(); } }
    /// <summary>What the stand-in printed after "listening on": the Aerotech port or the Technosoft pty path.</summary>
    public string Address { get; }

    public MotorStandIn(string script, string arguments)
    {
        _process = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(ProgramProcess.RepoRoot, "stubs", script)} {arguments}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Output lines arrive on another thread, so appends and reads share the lock on the
        // builder.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        // Waits for the whole first line, newline included, so Address is never cut short.
        ProgramProcess.WaitUntil(() => Output.StartsWith("listening on ") && Output.Contains('\n'), 30000);
        Address = Output.Split('\n')[0].Replace("listening on ", "");
    }

    public static MotorStandIn Aerotech() => new("aerotech/aerotech.py", "--port 0");
    public static MotorStandIn Technosoft() => new("technosoft/technosoft.py", "/tmp/technosoft");

    public void Signal(string signal) => ProgramProcess.Run("kill", $"-{signal} {_process.Id}");

    /// <summary>Asserts that the lines appear in the stand-in's output in this order.</summary>
    public void AssertSaw(params string[] lines)
    {
        var output = Output;
        var at = 0;
        foreach (var line in lines)
        {
            // Each line must be followed by a newline, so a command only matches up to its end.
            // The next search starts at that newline, so AssertSaw("A", "B") passes on "A\nB\n"
            // but fails on "B\nA\n".
            var found = output.IndexOf(line + "\n", at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{line}' not after position {at} in:\n{output}");
            at = found + line.Length;
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>Job 10: the device service booted in image 1 with a real motor controller against its stand-in.</summary>
public class MotorControllerTests
{
    private static readonly AcqRequest Window = new() { Dpi = 600, StartX = 25400, StartY = 2540, SizeX = 25400, SizeY = 25400, Illumination = 0.5 };

    /// <summary>
    /// The imager text is spliced into the imager JSON object after the grabber entry, so it must
    /// start with a comma.
    /// </summary>
    private static DeviceService Start(string controller, string? settings, string imager = "")
    {
        var configs = new Dictionary<string, string>
        {
            ["ImagerConfig.json"] = $"{{\"MotorController\":\"OBNELIN.ScanfieldCalibrator.Device.{controller}MotorController\",\"Camera\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedCamera\",\"FrameGrabber\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedFrameGrabber\"{imager}}}",
        };
        // With null settings no settings file is written, since DeviceService has already removed
        // the old ones, and the service falls back to its defaults.
        if (settings != null)
            configs[$"{controller}Config.json"] = settings;
        return new DeviceService(configs, rootPartition: 4);
    }

    private static DeviceService StartAerotech(MotorStandIn controller) => Start("Aerotech", $"{{\"Hostname\":\"127.0.0.1\",\"Port\":{controller.Address}}}");

    private static string TechnosoftSettings(MotorStandIn controller, string more = "") => $"{{\"Port\":\"{controller.Address}\",\"CommunicationTimeout\":500,\"TimeForReset\":200{more}}}";

    /// <summary>Acquires the window and fetches the image, one message a line.</summary>
    private static async Task AcquireAndFetch(DeviceService device)
    {
        var metadata = device.Client.AcquireImage(Window).Metadata;
        using var call = device.Client.FetchImage(new Empty());
        int lines = 0;
        while (await call.ResponseStream.MoveNext())
            lines++;
        Assert.True(lines > 0);
        Assert.Equal(metadata.Height, lines);
    }

    /// <summary>
    /// Positions in µm become mm and velocities in m/s become mm/s, so Move(-2500, 0.1) is "MOVEABS
    /// D -2.5 F 100 -&gt; %".
    /// </summary>
    private static string Move(double position, double velocity) => $"MOVEABS D {0.001 * position} F {1000 * velocity} -> %";

    [Fact]
    public async Task AerotechHomesScansWithTheControllersPitchAndDisablesOnShutdown()
    {
        using var controller = MotorStandIn.Aerotech();
        using (var device = StartAerotech(controller))
        {
            // The start enables, homes and parks at -2500 µm, then reads the position back as -2.5
            // mm.
            controller.AssertSaw("ENABLE -> %", "HOME -> %", Move(-2500, 0.1), "PFBKPROG -> %-2.5");

            // 600 dpi is a pitch of 42.33 µm: 42 counts at the stand-in's 1000 counts per mm.
            await AcquireAndFetch(device);
            // The scan first moves to 25400 - 2500 = 22900 µm at 0.1. After the pitch setup it
            // crosses the 25400 µm window to 48300 µm at a quarter of that speed.
            controller.AssertSaw(Move(25400 - 2500, 0.1), "GETPARM(2) -> %1000", "PSODISTANCE FIXED 42 -> %", "PSOCONTROL ARM -> %", Move(50800 - 2500, 0.025));
            Assert.Equal(0, device.Process.Stop());
        }
        // Checked after the device is disposed: the return to -2500 µm and DISABLE only come after
        // the last scan move.
        controller.AssertSaw(Move(50800 - 2500, 0.025), Move(-2500, 0.1), "DISABLE -> %");
    }

    [Fact]
    public void AerotechPositionNotReachedFailsWithMotorException()
    {
        using var controller = MotorStandIn.Aerotech();
        using var device = StartAerotech(controller);
        controller.Signal("USR1");
        var error = Assert.Throws<RpcException>(() => device.Client.AcquireImage(Window));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        Assert.Contains("AerotechMotorController.WaitUntilDone", error.Status.Detail);
        // 22900 is the window's scan start, 25400 - 2500 µm, and the failure is raised in the
        // controller's WaitUntilDone.
        Assert.Contains("Required position 22900 not reached, actual position 2285", error.Status.Detail);
    }

    private static AerotechMotorController Aerotech(MotorStandIn controller) => new() { Config = new AerotechConfig { Hostname = "127.0.0.1", Port = int.Parse(controller.Address) } };

    [Fact]
    public void AerotechMovesUnderADecimalCommaCultureAfterASecondInit()
    {
        // 1000.5 counts per mm: a pitch of 42.33 µm is 42.35 counts, 42 whole ones.
        using var stage = new MotorStandIn("aerotech/aerotech.py", "--port 0 --counts-per-unit 1000.5");
        var controller = Aerotech(stage);
        var culture = CultureInfo.CurrentCulture;
        // de-DE formats numbers with a decimal comma, yet the commands checked at the end must
        // still carry 1.5 with a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            controller.Init();
            controller.Shutdown();
            // A second Init after Shutdown must bring the controller back up on the same stub.
            controller.Init();
            controller.Home(0.01);
            controller.WaitUntilDone(5000);
            controller.Move(1500, 0.1, 1e-7);
            controller.WaitUntilDone(5000);
            // 42 counts at 1000.5 counts per mm is 42 / 1000.5 * 1000 ≈ 41.98 µm, the pitch
            // actually used.
            Assert.Equal(42 / 1000.5 * 1000, controller.GetRealPitch(42.33));
            controller.ConfigureTrigger(42.33);
        }
        finally
        {
            controller.Shutdown();
            CultureInfo.CurrentCulture = culture;
        }
        stage.AssertSaw("MOVEABS D 1.5 F 100 -> %", "PFBKPROG -> %1.5", "PSODISTANCE FIXED 42 -> %");
    }

    [Fact]
    public void AerotechReportsAMoveThatFailedBeforeTheWait()
    {
        using var stage = MotorStandIn.Aerotech();
        var controller = Aerotech(stage);
        controller.Init();
        try
        {
            // The reset leaves the axis disabled, so the move fails at once, long before the wait.
            controller.Reset();
            controller.Move(1000, 0.1, 1e-7);
            Thread.Sleep(500);
            Assert.Contains("received FAULT", Assert.Throws<Exception>(() => controller.WaitUntilDone(1000)).Message);
        }
        finally
        {
            controller.Shutdown();
        }
    }

    [Fact]
    public void AerotechAbortStopsARunningMoveAtOnce()
    {
        using var stage = MotorStandIn.Aerotech();
        var controller = Aerotech(stage);
        controller.Init();
        try
        {
            // 100 mm at 10 mm/s takes 10 s; the aborted move is reported as failed.
            controller.Move(100000, 0.01, 1e-7);
            Thread.Sleep(500);
            var watch = Stopwatch.StartNew();
            Assert.Contains("'MOVEABS D 100 F 10: received NAK", Assert.Throws<Exception>(() => controller.Abort()).Message);
            Assert.True(watch.ElapsedMilliseconds < 2000, $"Abort took {watch.ElapsedMilliseconds} ms");
        }
        finally
        {
            controller.Shutdown();
        }
    }

    [Fact]
    public async Task TechnosoftHomesScansAndTurnsTheAxisOffOnShutdown()
    {
        using var controller = MotorStandIn.Technosoft();
        using (var device = Start("Technosoft", TechnosoftSettings(controller)))
        {
            // Positions in encoder counts: µm * 32 / 5 (interpolation level and resolution of the defaults).
            controller.AssertSaw("RESET ", "AXISON ", "HOMEPOS -64000", "HOMING 17 ", "AXISOFF ", "CSPD 640.0", "CPOS -16000", "UPD ", "AXISOFF ");

            await AcquireAndFetch(device);
            // 22900 µm * 6.4 = 146560 and 48300 µm * 6.4 = 309120. The scan speed 160.0 is a
            // quarter of the 640.0 used for fast moves, as 0.025 is of 0.1 m/s.
            controller.AssertSaw("CPOS 146560", "UPD ", "WRITE 945 271", "CSPD 160.0", "CPOS 309120", "UPD ");
            Assert.Equal(0, device.Process.Stop());
        }
        // After shutdown the axis goes back to -16000 counts, which is -2500 µm, and is switched
        // off.
        controller.AssertSaw("CPOS 309120", "CPOS -16000", "UPD ", "AXISOFF ");
    }

    [Fact]
    public void TechnosoftRefusesASpeedOverItsMaximum()
    {
        using var controller = MotorStandIn.Technosoft();
        // FastVelocity 0.04 stays under the 0.05 limit, so the start succeeds. The scan velocity
        // of 0.1 exceeds it and fails the acquisition.
        using var device = Start("Technosoft", TechnosoftSettings(controller, ",\"MaximumSpeed\":0.05"), ",\"FastVelocity\":0.04,\"ScanVelocity\":0.1");
        var error = Assert.Throws<RpcException>(() => device.Client.AcquireImage(Window));
        Assert.Equal(StatusCode.Internal, error.StatusCode);
        Assert.Contains("Velocity 0.1 m/s is too high!", error.Status.Detail);
    }

    [Fact]
    public void AMissingSettingsFileIsWrittenWithTheDefaultsAndUsed()
    {
        // Technosoft's default port COM1 does not exist here, so the start ends after writing the file.
        var error = Assert.Throws<Exception>(() => Start("Technosoft", null).Dispose());
        // The start throws before Dispose is reached, and the exception text carries the service
        // output that names the port.
        Assert.Contains("COM1", error.Message);
        var written = File.ReadAllText(DeviceService.ConfigFolder + "TechnosoftConfig.json");
        Assert.Contains("\"Port\":\"COM1\"", written);
        Assert.Contains("\"MaximumSpeed\":0.5", written);
    }

    [Fact]
    public void TechnosoftRefusesAMoveBeforeHoming()
    {
        using var drive = MotorStandIn.Technosoft();
        var controller = new TechnosoftMotorController { Config = new TechnosoftConfig { Port = drive.Address, CommunicationTimeout = 500, TimeForReset = 200, AxisID = 1 } };
        controller.Init();
        // The status queries name the axis that answers: 1 << 4 | 1.
        Assert.Contains("?SR 0011090e", drive.Output);
        // No homing has run on this directly created controller, so the move is refused. The
        // absence of UPD shows that no motion update was sent.
        var error = Assert.Throws<InvalidOperationException>(() => controller.Move(1000, 0.01, 1e-7));
        Assert.Contains("Axis isn't homed yet", error.Message);
        controller.Shutdown();
        Assert.DoesNotContain("UPD", drive.Output);
    }
}
