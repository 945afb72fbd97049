/*
 * Starts a built program of the repository with dotnet as a child process and gathers its standard
 * output and error into one buffer that tests poll. The child gets stubs/bin first on PATH and
 * SFC_STUB_STATE pointing at a temp folder. The static constructor runs stubs/install.sh once,
 * after RepoRoot and Configuration are worked out from the test assembly's folder. Tests write to
 * Input, wait with WaitForOutput or WaitUntil, send signals through kill, and end with Stop or
 * Dispose. The assembly attribute turns off parallel test runs, because the tests share fixed
 * device, log and temp paths.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>
/// One of the project's programs started as a process the way start.sh starts it: the stand-ins
/// installed, stubs/bin first on PATH, the stand-ins' state in a folder of this test's own.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the first folder holding ScanfieldCalibrator.sln; it
    /// is computed once, when the class is first used.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Takes the name of the folder above the output folder. For a base directory ending in
    /// bin/Debug/net10.0/, trimming the slash makes net10.0 the last segment, so its Parent name is
    /// Debug, and the program is looked up under the same configuration.
    /// </summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;

    private readonly Process _process;
    /// <summary>
    /// Holds standard output and standard error lines in arrival order; the event handlers run on
    /// other threads, so every access locks on it.
    /// </summary>
    private readonly StringBuilder _output = new();

    public string StubState { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    static ProgramProcess()
    {
        // Runs once per test run, before the first process starts, so the stub commands are in
        // place in stubs/bin.
        Run("sh", Path.Combine(RepoRoot, "stubs", "install.sh"));
    }

    public ProgramProcess(string projectFolder, string assemblyName, string arguments = "", Dictionary<string, string>? environment = null, string? launcher = null)
    {
        // A state folder passed in the environment wins, so a test can fill one with NewStubState
        // beforehand; otherwise a fresh temp folder is made.
        StubState = environment?.GetValueOrDefault("SFC_STUB_STATE") ?? NewStubState();
        var folder = Path.Combine(RepoRoot, projectFolder, "bin", Configuration, "net10.0");
        // Without a launcher this runs dotnet Name.dll args; with one, the launcher gets dotnet
        // Name.dll args as its arguments, e.g. with-cmdline dotnet X.dll -p 5000.
        var info = new ProcessStartInfo(launcher ?? "dotnet", $"{(launcher == null ? "" : "dotnet ")}{assemblyName}.dll {arguments}")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        // Putting stubs/bin first makes the program find the stub commands before any system
        // command of the same name.
        info.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["SFC_STUB_STATE"] = StubState;
        // The caller's entries are applied last, so they override PATH and SFC_STUB_STATE set
        // above.
        foreach (var (key, value) in environment ?? new())
            info.Environment[key] = value;
        _process = new Process { StartInfo = info };
        // A null Data marks the end of that stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        // Asynchronous reading can only begin after Start; it keeps both pipes drained while the
        // program runs.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>A new folder for the stand-ins' state, optionally with the network state getNetinfo.sh prints.</summary>
    public static string NewStubState(string? netinfo = null)
    {
        var folder = Directory.CreateTempSubdirectory("sfc-stubs-").FullName;
        if (netinfo != null)
            File.WriteAllText(Path.Combine(folder, "netinfo"), netinfo + "\n");
        return folder;
    }

    public StreamWriter Input => _process.StandardInput;

    public bool WaitForOutput(string text, int timeoutMs = 30000)
    {
        // The final Contains decides the result, so text printed just before the program exits
        // still counts.
        if (WaitUntil(() => Output.Contains(text) || _process.HasExited, timeoutMs) && _process.HasExited)
            _process.WaitForExit(); // waits until the output is read, too
        return Output.Contains(text);
    }

    /// <summary>Polls the condition until it holds or the time is up; returns whether it holds.</summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 50 ms; the condition is checked once more after the loop, so a success right
        // at the deadline is still reported.
        while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(50);
        return condition();
    }

    public bool WaitForExit(int timeoutMs) => _process.WaitForExit(timeoutMs);

    /// <summary>
    /// The signal name goes into kill -NAME pid, e.g. Signal("USR1") runs kill -USR1 with the
    /// child's id.
    /// </summary>
    public void Signal(string signal) => Run("kill", $"-{signal} {_process.Id}");

    /// <summary>Sends SIGTERM and returns the exit code.</summary>
    public int Stop(int timeoutMs = 20000)
    {
        if (!_process.HasExited)
            Signal("TERM");
        // If the program is still running when the timeout ends, the whole process tree is killed;
        // the parameterless WaitForExit then makes ExitCode readable.
        if (!_process.WaitForExit(timeoutMs))
            _process.Kill(true);
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Kills the tree only while it still runs, so Dispose after Stop just releases the handle.
        if (!_process.HasExited)
            _process.Kill(true);
        _process.Dispose();
    }

    public static string Run(string file, string arguments)
    {
        // Only standard output is captured, and it is read to the end before waiting, so the call
        // blocks until the command finishes and returns what it printed.
        var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Each step moves one folder up; the loop ends at the first folder that has the solution
        // file.
        while (!File.Exists(Path.Combine(dir.FullName, "ScanfieldCalibrator.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
