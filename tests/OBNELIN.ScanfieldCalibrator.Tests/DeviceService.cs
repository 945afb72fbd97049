using Grpc.Core;
using OBNELIN.ScanfieldCalibrator.Rpc;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>
/// The device service started as a process with its stand-ins, and a gRPC client on it.
/// Configs are written to /home/sfc/Configs before the start; the ones not given are removed so
/// that the service writes its defaults.
/// </summary>
public sealed class DeviceService : IDisposable
{
    public const string ConfigFolder = "/home/sfc/Configs/";

    public ProgramProcess Process { get; }
    public Channel Channel { get; }
    public SfcService.SfcServiceClient Client { get; }

    public DeviceService(Dictionary<string, string>? configs = null, int rootPartition = 3, Dictionary<string, string>? environment = null, string hostname = "sfc600-0042")
    {
        configs ??= new();
        configs.TryAdd("TemperatureSensorConfig.json", "{\"TemperatureController\":null}");
        configs.TryAdd("TouchDisplayConfig.json", "{\"TouchDisplay\":null}");
        Directory.CreateDirectory(ConfigFolder);
        foreach (var file in Directory.GetFiles(ConfigFolder, "*.json"))
            File.Delete(file);
        foreach (var (name, json) in configs)
            File.WriteAllText(ConfigFolder + name, json);

        environment ??= new();
        environment["SFC_ROOT_PARTITION"] = rootPartition.ToString();
        environment.TryAdd("SFC_STUB_STATE", ProgramProcess.NewStubState($"{hostname}|static|127.0.0.1|255.0.0.0|127.0.0.1"));
        Process = new ProgramProcess("OBNELIN.ScanfieldCalibrator.Device", "OBNELIN.ScanfieldCalibrator.Device", "", environment, Path.Combine(ProgramProcess.RepoRoot, "stubs", "bin", "with-cmdline"));
        if (!Process.WaitForOutput("Homed Imager", 60000))
            throw new Exception("Device service did not come up:\n" + Process.Output);
        Channel = new Channel("127.0.0.1", 49184, ChannelCredentials.Insecure);
        Client = new SfcService.SfcServiceClient(Channel);
    }

    public void Dispose()
    {
        Channel.ShutdownAsync().Wait();
        Process.Stop();
        Process.Dispose();
    }
}
