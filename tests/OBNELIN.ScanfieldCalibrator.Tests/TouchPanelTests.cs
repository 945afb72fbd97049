/*
 * Drives a python panel emulator on /dev/ttyACM0 together with the device service that talks to
 * it. PanelStandIn starts the emulator and writes commands such as touch, type, garble, unplug and
 * plug into its control pipe. It reads the screen file to find items by ID and to wait for text.
 * Started creates the emulator before the service, so the port exists when the service opens it,
 * and gives the service a stub folder holding the network state. TouchPanelTests share one Recover
 * fixture across all their tests, so each test returns to the start screen with Back.
 * TouchPanelAloneTests build their own, because they change the network, signal the service or
 * unplug the port.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>
/// The panel stand-in stubs/panel/panel.py on /dev/ttyACM0 as a process: touches and typed texts go
/// through its control pipe, what the panel shows is read from its screen file.
/// </summary>
public sealed class PanelStandIn : IDisposable
{
    /// <summary>
    /// Config file contents the service reads to choose the display class and its port.
    /// </summary>
    public const string Config = "{\"TouchDisplay\":\"OBNELIN.ScanfieldCalibrator.Device.EAuniTFTTouchDisplay\",\"TouchDisplayPort\":\"/dev/ttyACM0\"}";
    public string Folder { get; } = Directory.CreateTempSubdirectory("sfc-panel-").FullName;
    private readonly Process _process;
    private readonly StringBuilder _errors = new();

    public PanelStandIn()
    {
        // --dir is the folder where the stub keeps its screen file, its control pipe and the files
        // it receives.
        var info = new ProcessStartInfo("python3", $"{ProgramProcess.RepoRoot}/stubs/panel/panel.py --port /dev/ttyACM0 --dir {Folder}") { RedirectStandardError = true };
        _process = Process.Start(info)!;
        // Standard error lines are kept so tests can check what the stub reported, such as a CRC
        // error.
        _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        // Waits until the screen file mentions window, which the constructor takes as the stub
        // being up.
        Assert.True(WaitFor("window"), "panel stand-in did not start");
    }

    public string Errors { get { lock (_errors) return _errors.ToString(); } }

    /// <summary>
    /// The screen is empty until the stub writes its first screen file, so waits keep polling
    /// instead of throwing.
    /// </summary>
    public string Screen => File.Exists(Folder + "/screen") ? File.ReadAllText(Folder + "/screen") : "";

    public void Send(string line)
    {
        // The control pipe is opened and closed for each line, so each command reaches the stub as
        // its own newline-ended write.
        using var pipe = new FileStream(Folder + "/control", FileMode.Open, FileAccess.Write);
        pipe.Write(Encoding.UTF8.GetBytes(line + "\n"));
    }

    public bool WaitFor(string text, int timeoutMs = 10000) => ProgramProcess.WaitUntil(() => Screen.Contains(text), timeoutMs);

    /// <summary>The ID of the shown item of that kind and text that takes input (enabled button, edit field with focus).</summary>
    public int Id(string kind, string text)
    {
        // Matches a whole screen line of the form ID kind "text", and for edit fields also
        // requires " focus". Because of the line-end anchor, a line like 12 button "x" disabled
        // does not match.
        var pattern = new Regex($"^(\\d+) {kind} \"{Regex.Escape(text)}\"{(kind == "edit" ? " focus" : "")}$", RegexOptions.Multiline);
        Assert.True(ProgramProcess.WaitUntil(() => pattern.IsMatch(Screen), 10000), $"no {kind} \"{text}\" on\n{Screen}");
        // Matches again on a fresh read of the screen file; the captured ID is the number the
        // touch and type commands take.
        return int.Parse(pattern.Match(Screen).Groups[1].Value);
    }

    public void Touch(string button) => Send($"touch {Id("button", button)}");

    /// <summary>
    /// Types into the empty edit field that has the focus.
    /// </summary>
    public void Type(string text) => Send($"type {Id("edit", "")} {text}");

    /// <summary>The panel answers nothing for that long, then goes on.</summary>
    public void Pause(int ms)
    {
        // SIGSTOP freezes the stub, so it neither reads nor answers the port until SIGCONT.
        ProgramProcess.Run("kill", $"-STOP {_process.Id}");
        Thread.Sleep(ms);
        ProgramProcess.Run("kill", $"-CONT {_process.Id}");
    }

    /// <summary>Lets Save finish reading the fields back: a touch queued meanwhile would be taken as the answer.</summary>
    public static void Settle() => Thread.Sleep(1000);

    public void Dispose()
    {
        ProgramProcess.Run("kill", $"-TERM {_process.Id}");
        // Kills the stub only if SIGTERM has not ended it within 5 s.
        if (!_process.WaitForExit(5000))
            _process.Kill();
        // Deletes /dev/ttyACM0 only when it is a symbolic link; LinkTarget is null for anything
        // else.
        if (new FileInfo("/dev/ttyACM0").LinkTarget != null)
            File.Delete("/dev/ttyACM0");
    }
}

/// <summary>Job 8: the device service in recover mode drives the panel stand-in.</summary>
public class TouchPanelTests : IClassFixture<TouchPanelTests.Recover>
{
    /// <summary>
    /// Network state in the pipe-separated form the stubs keep: host name, mode, address, mask and
    /// gateway.
    /// </summary>
    public const string Dhcp = "sfc600-0042|dhcp|192.168.100.10|255.255.255.0|192.168.100.1";

    /// <summary>The panel stand-in, then the device service; with garble the first frame of file data arrives damaged.</summary>
    public class Started : IDisposable
    {
        public PanelStandIn Panel { get; } = new();
        public DeviceService Device { get; }

        public Started(string netinfo, int rootPartition = 3, string imager = "{\"SerialNumber\":\"0000\",\"SizeX\":254000,\"SizeY\":619760}", bool garble = false)
        {
            // Sent before the service starts, so the service's first file frame is the damaged
            // one.
            if (garble)
                Panel.Send("garble 1");
            // The service gets a stub folder already holding netinfo through SFC_STUB_STATE, which
            // ProgramProcess then uses instead of making its own.
            Device = new(new() { ["TouchDisplayConfig.json"] = PanelStandIn.Config, ["ImagerConfig.json"] = imager }, rootPartition,
                new() { ["SFC_STUB_STATE"] = ProgramProcess.NewStubState(netinfo) });
        }

        public void Dispose()
        {
            Device.Dispose();
            Panel.Dispose();
        }
    }

    private readonly PanelStandIn _panel;
    private readonly DeviceService _device;

    /// <summary>
    /// xUnit creates this fixture once for all tests of the class: DHCP network state and a garbled
    /// first frame.
    /// </summary>
    public sealed class Recover() : Started(Dhcp, garble: true);

    public TouchPanelTests(Recover started)
    {
        _panel = started.Panel;
        _device = started.Device;
        // Each test must start from the start screen; tests that leave it touch Back at the end to
        // keep this true for the next one.
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
    }

    /// <summary>
    /// Reads the network state as the stubs currently hold it in the service's state folder.
    /// </summary>
    public static string NetInfo(DeviceService device) => File.ReadAllText(device.Process.StubState + "/netinfo").Trim();

    /// <summary>
    /// The file exists once a reboot has been requested through the stubs.
    /// </summary>
    public static bool RebootRequested(DeviceService device) => File.Exists(device.Process.StubState + "/reboot-requests");

    [Fact]
    public void StartScreenShowsTheRecoverPictureDateClockAndButtons()
    {
        var screen = _panel.Screen;
        Assert.StartsWith("window FFFFFF picture P:picture/RecoverMode.epg\n", screen);
        Assert.Contains($"date \"{DateTime.Now:dd.MM.yy}\"", screen);
        Assert.Matches("clock \"\\d\\d:\\d\\d:\\d\\d\"", screen);
        Assert.Equal(3, Regex.Matches(screen, "button \"(Info|Temp|Config)\"").Count);
        // The picture file must arrive in the stub's files folder with empty content.
        Assert.Equal("", File.ReadAllText(_panel.Folder + "/files/Obnelin/picture/RecoverMode.epg"));
        // The start macro installed on the machine must arrive with the same text.
        Assert.Equal(File.ReadAllText("/opt/OBNELIN/touchdisplay/start.emc"), File.ReadAllText(_panel.Folder + "/files/start.emc"));
    }

    [Fact]
    public void AFileFrameWithABadCrcIsAnsweredNakAndSentAgain()
    {
        // Relies on the garbled first frame of the shared fixture: the stub logged a NAK, and the
        // file still arrived whole after it was sent again.
        Assert.Contains("CRC error, NAK", _panel.Errors);
        Assert.Equal(File.ReadAllBytes("/opt/OBNELIN/touchdisplay/macro/Obnelin.emc"), File.ReadAllBytes(_panel.Folder + "/files/Obnelin/macro/Obnelin.emc"));
    }

    [Fact]
    public void InfoShowsVersionSerialNumberAndScanSizeAndBackReturns()
    {
        _panel.Touch("Info");
        // The sizes match the imager config's SizeX 254000 and SizeY 619760 with their last three
        // digits dropped.
        Assert.True(_panel.WaitFor("label \"254mm x 619mm\""), _panel.Screen);
        Assert.Contains("label \"SFC600-0042\"", _panel.Screen);
        Assert.Matches("label \"\\d+\\.\\d+\\.\\d+\\.\\d+\"", _panel.Screen);
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
    }

    [Fact]
    public void TouchesAreTakenAfterThePanelAnsweredLateOnce()
    {
        // Freezes the panel for 300 ms, then gives the service a second to get past the late
        // answer before touching.
        _panel.Pause(300);
        Thread.Sleep(1000);
        _panel.Touch("Info");
        Assert.True(_panel.WaitFor("label \"Software version\""), _panel.Screen);
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
    }

    [Fact]
    public void TempShowsThreeLocationsWithoutReadingsWhenNoControllerIsConfigured()
    {
        _panel.Touch("Temp");
        Assert.True(_panel.WaitFor("label \"Box Top\""), _panel.Screen);
        // Without a temperature config, each of the three locations shows ? °C instead of a value.
        Assert.Equal(3, Regex.Matches(_panel.Screen, "label \"\\? °C\"").Count);
        Assert.Contains("label \"Axis Front\"", _panel.Screen);
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
    }

    [Fact]
    public void ConfigShowsTheNetworkAndSaveOnDhcpChangesNothing()
    {
        _panel.Touch("Config");
        // The config screen marks the current mode as selected and, under DHCP, disables the
        // address button.
        Assert.True(_panel.WaitFor("button \"DHCP\" selected"), _panel.Screen);
        Assert.Contains("button \"sfc600-0042\"", _panel.Screen);
        Assert.Contains("button \"192.168.100.10\" disabled", _panel.Screen);
        _panel.Touch("Save");
        // Settles before Back, so the Back touch is not taken as the answer to Save's read-back.
        PanelStandIn.Settle();
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
        // Save with unchanged DHCP settings leaves netinfo as it was and requests no reboot.
        Assert.Equal(Dhcp, NetInfo(_device));
        Assert.False(RebootRequested(_device));
    }

    [Fact]
    public void TheKeyboardWritesTheTypedAddressAndSaveRefusesAnInvalidOne()
    {
        _panel.Touch("Config");
        // Static enables the address button, which opens the keyboard with an empty, focused edit
        // field.
        _panel.Touch("Static");
        _panel.Touch("192.168.100.10");
        // 400 is out of range for an address part, so the keyboard takes it but Save shows IP
        // Address invalid.
        _panel.Type("10.0.0.400");
        _panel.Touch("OK");
        Assert.True(_panel.WaitFor("button \"10.0.0.400\""), _panel.Screen);
        _panel.Touch("Save");
        Assert.True(_panel.WaitFor("label \"IP Address invalid\""), _panel.Screen);
        PanelStandIn.Settle();
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
        Assert.Equal(Dhcp, NetInfo(_device));
        Assert.False(RebootRequested(_device));
    }

    [Fact]
    public void AHostNameThatFillsAFrameOfTheMaximumSizeIsReadBack()
    {
        var name = new string('a', 2034); // the panel's answer: 8 bytes and the name, 2042 in all
        _panel.Touch("Config");
        _panel.Touch("sfc600-0042");
        _panel.Type(name);
        _panel.Touch("OK");
        // The whole name must come back onto its button after OK.
        Assert.True(_panel.WaitFor($"button \"{name}\""), _panel.Screen);
        _panel.Touch("Back");
        Assert.True(_panel.WaitFor("button \"Config\""), _panel.Screen);
    }
}

/// <summary>Job 8 where the panel or the device changes for good: each test has a device of its own.</summary>
public class TouchPanelAloneTests
{
    /// <summary>
    /// Imager config with emulated motor, camera and frame grabber classes; together with root
    /// partition 4, the start screen shows a logo picture instead of the recover picture.
    /// </summary>
    private const string Emulated = "{\"SerialNumber\":\"0000\",\"MotorController\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedMotorController\",\"Camera\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedCamera\",\"FrameGrabber\":\"OBNELIN.ScanfieldCalibrator.Device.EmulatedFrameGrabber\"}";

    [Fact]
    public void SaveWithANewAddressAndHostNameCallsSetNetworkShowsRebootAndRequestsIt()
    {
        // Starts with a static address, so the address button is enabled and can be touched
        // directly.
        using var started = new TouchPanelTests.Started("sfc600-0042|static|127.0.0.1|255.0.0.0|127.0.0.1");
        var (panel, device) = (started.Panel, started.Device);
        panel.Touch("Config");
        panel.Touch("127.0.0.1");
        panel.Type("10.0.0.7");
        panel.Touch("OK");
        panel.Touch("sfc600-0042");
        panel.Type("lab-7");
        panel.Touch("OK");
        Assert.True(panel.WaitFor("button \"lab-7\""), panel.Screen);
        panel.Touch("Save");
        Assert.True(panel.WaitFor("label \"Rebooting\""), panel.Screen);
        // netinfo holds the new host name and address, while mask and gateway stay as they were.
        Assert.Equal("lab-7|static|10.0.0.7|255.0.0.0|127.0.0.1", TouchPanelTests.NetInfo(device));
        // The reboot request can land a little after the Rebooting label, so it is polled for up
        // to 5 s.
        Assert.True(SpinWait.SpinUntil(() => TouchPanelTests.RebootRequested(device), 5000));
        Assert.Contains("/sbin/shutdown -r now", File.ReadAllText(device.Process.StubState + "/reboot-requests"));
    }

    [Fact]
    public void Sigusr1RefreshesThePanelAndShowsTheUpdateScreenWhileAnUpdateRuns()
    {
        using var started = new TouchPanelTests.Started(TouchPanelTests.Dhcp);
        var (panel, device) = (started.Panel, started.Device);
        panel.Touch("Config");
        Assert.True(panel.WaitFor("button \"sfc600-0042\""), panel.Screen);
        // Changes the network state behind the service; USR1 must make it read netinfo again and
        // redraw.
        File.WriteAllText(device.Process.StubState + "/netinfo", "other-1|dhcp|10.1.1.1|255.255.0.0|10.1.1.254\n");
        device.Process.Signal("USR1");
        Assert.True(panel.WaitFor("button \"other-1\""), panel.Screen);
        for (var i = 0; i < 13; i++) // more refreshes than the signal handler slots would hold if each wait took new ones
        {
            // Counts the getNetinfo lines in the service output before the signal, so each round
            // needs one new call.
            var refreshes = Regex.Matches(device.Process.Output, "getNetinfo").Count;
            device.Process.Signal("USR1");
            Assert.True(ProgramProcess.WaitUntil(() => Regex.Matches(device.Process.Output, "getNetinfo").Count > refreshes, 5000), device.Process.Output);
        }
        // While /tmp/updateOngoing exists, USR1 must show the update screen; the file is removed
        // in finally because the update test uses the same path.
        File.WriteAllText("/tmp/updateOngoing", "");
        try
        {
            device.Process.Signal("USR1");
            Assert.True(panel.WaitFor("label \"Image will be installed\""), panel.Screen);
        }
        finally
        {
            File.Delete("/tmp/updateOngoing");
        }
    }

    [Fact]
    public void WhenThePortDropsTheServiceReconnectsAndRedrawsTheStartScreen()
    {
        using var started = new TouchPanelTests.Started(TouchPanelTests.Dhcp, 4, Emulated);
        var (panel, device) = (started.Panel, started.Device);
        Assert.True(panel.WaitFor("window FFFFFF picture P:picture/ObnelinLogo.epg\n"), panel.Screen);
        // unplug takes the port away until plug brings it back; the 2 s gap lets the service
        // notice the loss.
        panel.Send("unplug");
        Assert.True(panel.WaitFor("unplugged"));
        Thread.Sleep(2000);
        panel.Send("plug");
        // Reconnecting can take a while, so this waits up to 25 s, and the redrawn start screen
        // must still show the logo picture.
        Assert.True(panel.WaitFor("button \"Config\"", 25000) && panel.Screen.Contains("ObnelinLogo"), panel.Screen);
        // The service must have logged the port failure that led to the reconnect.
        Assert.True(device.Process.WaitForOutput("Exception on touch display communication port"));
        // Touches and typing after the reconnect must still work.
        panel.Touch("Config");
        panel.Touch("sfc600-0042");
        panel.Type("lab-8");
        panel.Touch("OK");
        Assert.True(panel.WaitFor("button \"lab-8\""), panel.Screen);
    }
}
