/*
 * Tests that temperatures from a serial logger reach the device service and the sensor assignment
 * program. A python stub started by Tlog20 creates /dev/ttyUSB0 and sends readings; the test
 * changes them by writing lines to its standard input. One test runs the device service with a
 * config naming three locations, acquires and fetches images over gRPC, and checks the
 * temperatures in the image metadata and in the per-minute temperature log. The other tests drive
 * the assignment program through Tool, which sends menu keys and keeps each screen drawn before
 * the prompt, then check the JSON config it saves.
 */
using System.Diagnostics;
using Grpc.Core;
using OBNELIN.ScanfieldCalibrator.Rpc;
using Xunit;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>Jobs 9 and 23: the temperatures, read from the TLog20 stand-in on /dev/ttyUSB0.</summary>
public class TemperatureTests
{
    /// <summary>
    /// Sensor serial numbers, used both in the stub's SERIAL=TEMP arguments and in the configs.
    /// </summary>
    private const string Front = "28FF641E8A16", Rear = "28FF0A2B3C4D", Top = "28FF99887766", Other = "28FF55AA0001";
    private const string ConfigFile = DeviceService.ConfigFolder + "TemperatureSensorConfig.json";
    /// <summary>
    /// A second path linked to /dev/ttyUSB0, so the service has to open the port the config names
    /// rather than a fixed device.
    /// </summary>
    private const string Port = "/tmp/sfc-tlog20";

    /// <summary>The TLog20 stand-in, sensors as SERIAL=TEMP; standard input changes them while it runs.</summary>
    private sealed class Tlog20 : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// Each argument is one SERIAL=TEMP pair; with none, the logger starts silent.
        /// </summary>
        public Tlog20(params string[] sensors)
        {
            // Deleting first means the wait below can only succeed once the new stub has made its
            // own link.
            File.Delete("/dev/ttyUSB0"); // a link left by a killed run
            _process = Process.Start(new ProcessStartInfo("python3", $"{ProgramProcess.RepoRoot}/stubs/tlog20/tlog20.py {string.Join(' ', sensors)}") { RedirectStandardInput = true })!;
            // Waits up to 5 s for the stub's device link before the program under test tries to
            // open it.
            ProgramProcess.WaitUntil(() => File.Exists("/dev/ttyUSB0"), 5000);
        }

        /// <summary>
        /// Writes one line to the stub's input; a bare serial without =TEMP is used below to stop
        /// that sensor sending.
        /// </summary>
        public void Set(string sensor) => _process.StandardInput.WriteLine(sensor);

        public void Dispose()
        {
            ProgramProcess.Run("kill", $"-TERM {_process.Id}");
            _process.WaitForExit();
        }
    }

    [Fact]
    public async Task DeviceServiceReadsEachLocationsSensorIntoTheImageMetadataUnassignedAsZeroAndLogsEveryMinute()
    {
        using var logger = new Tlog20($"{Front}=21.5", $"{Top}=19", $"{Other}=30.25");
        // The logger on a port of another name.
        File.Delete(Port);
        File.CreateSymbolicLink(Port, "/dev/ttyUSB0");
        // As AssignDS1820 writes it; Axis Rear is unassigned, the sensor Other is in no location.
        var config = $"{{\"TemperatureController\":\"OBNELIN.ScanfieldCalibrator.Device.TLog20TemperatureController\",\"TemperatureControllerPort\":\"{Port}\",\"Locations\":[\"Axis Front\",\"Axis Rear\",\"Box Top\"],\"SerialNumbers\":[\"{Front}\",\"\",\"{Top}\"]}}";
        File.Delete("/home/sfc/Logs/sfc.temperature.log");
        var device = new DeviceService(new()
        {
            ["ImagerConfig.json"] = "{\"SerialNumber\":\"0042\",\"SizeX\":254000,\"SizeY\":619760}",
            ["TemperatureSensorConfig.json"] = config,
        });
        // Returns the metadata of AcquireImage; draining every FetchImage message frees the
        // imager, so each later call in this test can acquire again.
        async Task<MetadataMessage> Acquire()
        {
            // The imager stays taken until its image is fetched.
            var metadata = device.Client.AcquireImage(new AcqRequest { Dpi = 100, StartX = 25400, StartY = 2540, SizeX = 2540, SizeY = 2540, Illumination = 0.5 }).Metadata;
            using var call = device.Client.FetchImage(new Google.Protobuf.WellKnownTypes.Empty());
            while (await call.ResponseStream.MoveNext()) { }
            return metadata;
        }
        try
        {
            var metadata = await Acquire();
            // Axis Rear has no sensor and reads 0, and Other's 30.25 appears nowhere; the comment
            // gives each value with two decimals in location order.
            Assert.Equal(new[] { 21.5, 0, 19 }, metadata.Temperatures);
            Assert.Equal("Axis Front:21.50°C, Axis Rear:0.00°C, Box Top:19.00°C", metadata.Comment);

            logger.Set($"{Top}=23.75");
            // Gives the service a second to take in the new reading before the next acquisition.
            Thread.Sleep(1000);
            Assert.Equal(new[] { 21.5, 0, 23.75 }, (await Acquire()).Temperatures);

            // The logger is silent for more than the read timeout, then sends again.
            Array.ForEach(new[] { Front, Top, Other }, logger.Set);
            Thread.Sleep(1500);
            logger.Set($"{Front}=22.25");
            Thread.Sleep(1000);
            Assert.Equal(new[] { 22.25, 0, 23.75 }, (await Acquire()).Temperatures);

            // The log gets one line per minute, so waiting up to 65 s covers a full interval; the
            // line must end with the three values in location order, two decimals each.
            ProgramProcess.WaitUntil(() => TemperatureLog().EndsWith(" 22.25 0.00 23.75"), 65000);
            Assert.EndsWith(" 22.25 0.00 23.75", TemperatureLog());
        }
        finally
        {
            // Disposing here lets the service close the serial port and print so, which the
            // assertion after the block looks for.
            device.Dispose();
            File.Delete(Port);
        }
        Assert.Contains($"serial port [{Port}] closed", device.Process.Output);
    }

    /// <summary>
    /// Returns an empty string while the log is missing, so the wait above keeps polling instead of
    /// throwing.
    /// </summary>
    private static string TemperatureLog() => File.Exists("/home/sfc/Logs/sfc.temperature.log") ? File.ReadAllText("/home/sfc/Logs/sfc.temperature.log").TrimEnd() : "";

    [Fact]
    public void AssignDS1820AssignsTheMarkedSensorsClearsSavesAndQuits()
    {
        using var logger = new Tlog20($"{Front}=21.5", $"{Rear}=22", $"{Top}=19");
        // Removing the config makes the program start with no assignments.
        File.Delete(ConfigFile);

        using (var tool = new Tool())
        {
            // The serial whose line ends in * is the one picked; choosing location 2 assigns it.
            var marked = tool.Marked();
            tool.Send("2");
            Assert.Contains($"{marked} assigned", tool.Screen);
            // q quits without saving, so the config file must still be absent afterwards.
            tool.Send("q");
            Assert.True(tool.Exited);
        }
        Assert.False(File.Exists(ConfigFile));

        using (var tool = new Tool())
        {
            // All three sensors the stub sends appear in the listing.
            Assert.All(new[] { Front, Rear, Top }, serial => Assert.Contains(serial, tool.Screen));
            tool.Send("2");
            // c clears the chosen location, which is then shown with empty brackets.
            tool.Send("c");
            Assert.Contains("2) Axis Rear  []", tool.Screen);
            var first = tool.Marked();
            var screen = tool.Send("3");
            var second = tool.Marked();
            // x redraws without changing anything, so the screen after it equals the one after 3.
            Assert.Equal(screen, tool.Send("x"));
            tool.Send("1");
            // Choosing location 2 now shows no line ending in *, so the next 2 leaves that
            // location unassigned.
            Assert.DoesNotContain(" *", tool.Send("2"));
            tool.Send("2"); // none marked: the location is left unassigned
            tool.Send("s");
            Assert.True(tool.Exited);
            // The saved file keeps the location order: Axis Front holds the second marked serial,
            // Axis Rear stays empty, Box Top holds the first, and the port defaults to
            // /dev/ttyUSB0.
            Assert.Equal(
                $"{{\"TemperatureController\":\"OBNELIN.ScanfieldCalibrator.Device.TLog20TemperatureController\",\"TemperatureControllerPort\":\"/dev/ttyUSB0\",\"Locations\":[\"Axis Front\",\"Axis Rear\",\"Box Top\"],\"SerialNumbers\":[\"{second}\",\"\",\"{first}\"]}}",
                File.ReadAllText(ConfigFile));
        }
    }

    [Fact]
    public void AssignDS1820HearsASensorAfterTheLoggerWasSilent()
    {
        // The logger starts with no sensors, so the program's first screen lists none.
        using var logger = new Tlog20();
        File.Delete(ConfigFile);
        using var tool = new Tool();
        // Keeps the logger silent longer than the read timeout before the sensor appears.
        Thread.Sleep(1500);
        logger.Set($"{Front}=21.5");
        Thread.Sleep(1000);
        // x redraws the list, and the newly heard sensor must appear marked.
        Assert.Contains($"{Front} *", tool.Send("x"));
    }

    /// <summary>AssignDS1820 as a process; Screen is the last listing it drew.</summary>
    private sealed class Tool : IDisposable
    {
        private const string Prompt = "assign serial number to location by id:";
        private readonly ProgramProcess _process = new("AssignDS1820", "AssignDS1820");
        /// <summary>
        /// Counts the screens waited for so far; screen n is the text just before the n-th prompt.
        /// </summary>
        private int _screens;

        public Tool() => Wait();

        public string Screen { get; private set; } = "";
        public bool Exited => _process.WaitForExit(10000);

        /// <summary>
        /// For a line such as "SERIAL *", the first space-separated word is the serial; Single
        /// fails if no line or more than one line is marked.
        /// </summary>
        public string Marked() => Screen.Split('\n').Single(line => line.EndsWith(" *")).Split(' ')[0];

        public string Send(string line)
        {
            _process.Input.WriteLine(line);
            _process.Input.Flush();
            // After q or s the program exits and draws no further prompt, so waiting would only
            // time out.
            if (line != "q" && line != "s")
                Wait();
            return Screen;
        }

        private void Wait()
        {
            _screens++;
            // Splitting on the prompt gives one more piece than there are prompts. After the first
            // prompt there are two pieces, so screen 1 needs Length > 1 and is piece 0.
            Assert.True(ProgramProcess.WaitUntil(() => _process.Output.Split(Prompt).Length > _screens, 20000), _process.Output);
            Screen = _process.Output.Split(Prompt)[_screens - 1];
        }

        public void Dispose() => _process.Dispose();
    }
}
