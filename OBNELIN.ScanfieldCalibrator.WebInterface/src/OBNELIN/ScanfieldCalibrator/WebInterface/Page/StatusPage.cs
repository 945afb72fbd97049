/*
 * Gathers system status for a web status page by reading Linux proc and sys files, the update and
 * error logs, and the output of ifconfig and mount. Results come back as rows, each a list of
 * strings whose first cell is usually a label and whose later cells are values. Most read and
 * parse failures are caught and turned into text rows, so the page still renders with an error
 * message in place of the data.
 */
namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;

internal class StatusPage
{
    /// <summary>
    /// Each tuple pairs a display label (Item1) with the file or directory it is read from (Item2).
    /// </summary>
    private readonly Tuple<string, string> _sysVersion = new (item1: "SFC firmware version", item2: "/sfc-image-version");
    private readonly Tuple<string, string> _osVersion = new (item1: "OS Version", item2: "/proc/version");
    private readonly Tuple<string, string> _sysBootVersion = new (item1: "BootedImage", item2: "/proc/cmdline");
    private readonly Tuple<string, string> _sysMem = new (item1: "Memory", item2: "/proc/meminfo");
    private readonly Tuple<string, string> _sysLoad = new (item1: "Load", item2: "/proc/loadavg");
    private readonly Tuple<string, string> _sysUptime = new (item1: "Uptime", item2: "/proc/uptime");
    private readonly Tuple<string, string> _sysNet = new (item1: "Ethernet address", item2: "/sys/class/net/");

    /// <summary>
    /// Lines of /proc/meminfo are matched against these names by prefix, and one row is made per
    /// match.
    /// </summary>
    private readonly string[] _memElements = { "MemTotal", "MemFree", "SwapTotal", "SwapFree" };
    /// <summary>
    /// FormatSpace starts at "B", but ParseMemoryInfo starts at "kB" because meminfo already
    /// reports values in kB.
    /// </summary>
    private readonly string[] _units = { "B", "kB", "MB", "GB", "TB" };

    public List<List<string>> GenerateSpiceInfoList()
    {
        return new List<List<string>>
            {
                ReadWholeStatusFromFile(name: _sysVersion.Item1, filePath: _sysVersion.Item2)
            };
    }

    /// <summary>
    /// The rows come out in a fixed order: OS version, booted image, uptime, a variable number of
    /// memory rows, then load.
    /// </summary>
    public List<List<string>> GenerateStatusList()
    {
        List<List<string>> statusList = new List<List<string>>
        {
            ReadWholeStatusFromFile(name: _osVersion.Item1, filePath: _osVersion.Item2),
        };

        statusList.Add(item: GetBootedImageName(name: _sysBootVersion.Item1, filePath: _sysBootVersion.Item2));

        statusList.Add(item: ParseUptime());

        // ParseMemoryInfo appends its rows to statusList directly, because it can produce zero,
        // one or several rows.
        ParseMemoryInfo(statusList: statusList);

        statusList.Add(item: ReadWholeStatusFromFile(name: _sysLoad.Item1, filePath: _sysLoad.Item2));

        return statusList;
    }

    /// <summary>
    /// ethList and ifName are filled in the same loop, so index i in both refers to the same
    /// adapter; each ethList entry starts as ["HW addr", address], and ifconfig keyword/address
    /// pairs are appended after that.
    /// </summary>
    public List<List<string>> GenerateEthernetInfo()
    {
        List<List<string>> statusList = new List<List<string>>();
        List<List<string>> ethList = new List<List<string>>();
        List<string> ifName = new List<string>();
        foreach (string adapter in Directory.GetDirectories(path: _sysNet.Item2))
        {
            ethList.Add(item: new List<string> { "HW addr", ReadWholeStatusFromFile(filePath: adapter + Path.DirectorySeparatorChar + "address") });
            ifName.Add(item: Path.GetFileName(path: adapter));
        }

        try
        {
            string[] nicInfoRaw = GetCommandOutput(command: "/sbin/ifconfig").Split(separator: new[] { System.Environment.NewLine }, options: StringSplitOptions.None);

            // currentIndex carries over between lines, so indented detail lines are credited to
            // the last interface header seen; lines before any matching header go to adapter 0.
            int currentIndex = 0;
            foreach (string nicLine in nicInfoRaw)
            {
                for (int i = 0;
                    i < ifName.Count;
                    i++)
                {
                    // The name must be followed by ':' or a space, so "eth0" does not take the
                    // header of "eth0.100"; an alias header such as "eth0:1" stays with "eth0".
                    if (nicLine.StartsWith(value: ifName[index: i] + ":") || nicLine.StartsWith(value: ifName[index: i] + " "))
                    {
                        currentIndex = i;
                    }
                }

                string trimmed = nicLine.TrimStart();
                // This test also matches "inet6" lines; element 0 is the keyword and element 1 is
                // the address that follows it.
                if (trimmed.StartsWith(value: "inet"))
                {
                    string[] elements = trimmed.Split();
                    ethList[index: currentIndex].Add(item: elements[0]);
                    ethList[index: currentIndex].Add(item: elements[1]);
                }
            }
        }
        catch (Exception)
        {
            statusList.Add(item: new List<string> { "Could not read ethernet info." });
        }

        // Each adapter yields a first row [name, "HW addr", mac], then one row ["", keyword,
        // address] per appended pair; for a list of 6 items, j=3 takes items 2–3 and j=5 takes
        // items 4–5.
        for (int i = 0; i < ifName.Count; i++)
        {
            List<string> ethInfo = new List<string>
            {
                ifName[index: i],
                ethList[index: i][index: 0],
                ethList[index: i][index: 1]
            };
            statusList.Add(item: ethInfo);

            for (int j = 3;
                 j < ethList[index: i].Count;
                 j += 2)
            {
                ethInfo = new List<string>
                {
                    "", ethList[index: i][index: j - 1],
                    ethList[index: i][index: j]
                };
                statusList.Add(item: ethInfo);
            }
        }

        return statusList;
    }

    /// <summary>
    /// Takes the first whitespace-separated token of the first line and returns its second '-'
    /// piece; for a token "a-b-c" the value is "b"; no exception is caught here.
    /// </summary>
    public static List<string> GetBootedImageName(string name, string filePath)
    {
        List<string> statusInfo = new List<string> { name };
        string[] kernelArgs = File.ReadAllLines(path: filePath)[0].Split();
        string[] imageName = kernelArgs[0].Split(separator: '-');
        statusInfo.Add(item: imageName[1]);

        return statusInfo;
    }

    public List<List<string>> GenerateDriveSpace()
    {
        List<List<string>> statusList = new List<List<string>>();
        try
        {
            Dictionary<string, string> mountNames = new Dictionary<string, string>();
            // For lines of the form "/dev/sda1 on /boot type ...", word 0 is the device and word 2
            // is the mount point; when a mount point appears more than once, the last line wins.
            string[] mounts = GetCommandOutput(command: "/bin/mount").Split(separator: new[] { System.Environment.NewLine }, options: StringSplitOptions.None);

            foreach (string line in mounts)
            {
                if (line.StartsWith(value: "/dev"))
                {
                    string[] words = line.Split();
                    if (words is { Length: > 2 })
                    {
                        mountNames[key: words[2].Trim()] = words[0].Trim();
                    }
                }
            }

            foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
            {
                List<string> oneDriveStatus = new List<string> { driveInfo.Name };

                // A drive that is not ready yields a row holding only its name.
                if (driveInfo.IsReady)
                {
                    oneDriveStatus.Add(item: driveInfo.DriveFormat);
                    // DriveInfo.Name is looked up against the mount points collected above to show
                    // the backing device.
                    oneDriveStatus.Add(mountNames.ContainsKey(key: driveInfo.Name)
                                           ? mountNames[key: driveInfo.Name]
                                           : "");
                    // The three values are the free space available to the current user, the total
                    // free space and the capacity, in that order.
                    oneDriveStatus.Add(item: FormatSpace(value: driveInfo.AvailableFreeSpace));
                    oneDriveStatus.Add(item: FormatSpace(value: driveInfo.TotalFreeSpace));
                    oneDriveStatus.Add(item: FormatSpace(value: driveInfo.TotalSize));
                }

                statusList.Add(item: oneDriveStatus);
            }
        }
        catch (Exception e)
        {
            List<string> errorMsg = new List<string>();
            errorMsg.Add(item: "Error");
            errorMsg.Add(item: "Could not parse drive information" + e.Message);
            statusList.Add(item: errorMsg);
        }

        return statusList;
    }

    public static List<List<string>> GenerateBootInfo()
    {
        List<List<string>> statusList = new List<List<string>>();
        try
        {
            string[] logLines = File.ReadAllLines(path: "/home/sfc/Logs/sfc.update.log");
            // An empty log makes the index -1, which throws and is reported through the catch.
            statusList.Add(item: new List<string> { logLines[logLines.Length - 1] });
        }
        catch (Exception e)
        {
            List<string> errorMsg = new List<string>();
            errorMsg.Add(item: "Could not get boot information" + e.Message);
            statusList.Add(item: errorMsg);
        }

        return statusList;
    }

    public static List<string> GenerateAllLogsInfo(PageBuilder p)
    {
        try
        {
            return new List<string>
                {
                    "<form action=\"/secure/logdownload\" method=\"GET\"><button type=\"submit\">Download...</button></form>",
                };
        }
        catch (Exception e)
        {
            List<string> errorMsg = new List<string>();
            errorMsg.Add(item: "Could not get all logs information" + e.Message);
            return errorMsg;
        }
    }

    public static string GenerateErrorLogInfo(PageBuilder p)
    {
        try
        {
            // Keeps at most the last 100 lines in their original order; a shorter file is returned
            // whole.
            string[] lastLines = File.ReadAllLines(path: "/home/sfc/Logs/sfc.error.log").Reverse().Take(count: 100).Reverse().ToArray();
            return string.Join(separator: "\n", value: lastLines);
        }
        catch (Exception e)
        {
            return "Could not get sfc log information:\\n" + e.Message;
        }
    }

    /// <summary>
    /// Returns the assembly version of the given file, or a fixed message if it cannot be read.
    /// </summary>
    private static string GetAssemblyVersion(string file)
    {
        try
        {
            return AssemblyName.GetAssemblyName(assemblyFile: file).Version.ToString();
        }
        catch (Exception)
        {
            return "Could not read version";
        }
    }

    private string FormatSpace(double value)
    {
        int unitIndex = 0;

        // Divides by 1024 while the value exceeds 1024; 1536 becomes "1.50 kB", while exactly 1024
        // stays in bytes.
        for (; unitIndex < _units.Length && value > 1024; value /= 1024, unitIndex++)
        {
        }

        return string.Format(format: "{0:N2} {1}", arg0: value, arg1: _units[unitIndex]);
    }

    /// <summary>
    /// The first number in /proc/uptime is seconds since boot; 90061.5 formats as "1d 1h 01m 01s
    /// 500ms".
    /// </summary>
    private List<string> ParseUptime()
    {
        List<string> uptime = ReadWholeStatusFromFile(name: _sysUptime.Item1, filePath: _sysUptime.Item2);
        try
        {
            // The label cell is kept and only the raw value cell (the last one) is replaced.
            TimeSpan time = TimeSpan.FromSeconds(value: Convert.ToDouble(value: uptime[^1].Trim().Split(separator: ' ')[0]));
            uptime[^1] =
                string.Format(format: "{0}d {1}h {2:D2}m {3:D2}s {4:D3}ms", time.Days, time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
        }
        catch (Exception)
        {
            uptime[^1] = "Could not calculate uptime";
        }

        return uptime;
    }

    /// <summary>
    /// If the file could not be read, the fallback text matches no name, so no memory rows are
    /// added at all.
    /// </summary>
    private void ParseMemoryInfo(List<List<string>> statusList)
    {
        List<string> memInfo = ReadWholeStatusFromFile(name: _sysMem.Item1, filePath: _sysMem.Item2);
        try
        {
            string[] memItems = memInfo[^1].Split(separator: new[] { System.Environment.NewLine }, options: StringSplitOptions.None);
            foreach (string line in memItems)
            {
                foreach (string template in _memElements)
                {
                    if (line.StartsWith(value: template))
                    {
                        List<string> memEntry = new List<string> { template };
                        // The value is the second whitespace-separated field; "MemTotal: 2048000
                        // kB" gives 2048000, which the loop turns into 2000 MB and then "1.95 GB".
                        double memValue = Convert.ToDouble(value: line.Split(separator: (char[])null, options: StringSplitOptions.RemoveEmptyEntries)[1]);
                        int memUnitIndex = 1;
                        for (;
                            memUnitIndex < _units.Length && memValue > 1024;
                            memValue /= 1024, memUnitIndex++)
                        {
                        }

                        memEntry.Add(string.Format(format: "{0:N2} {1}", arg0: memValue, arg1: _units[memUnitIndex]));
                        statusList.Add(item: memEntry);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Rows appended before a parse failure stay in statusList, and the error row follows
            // them.
            memInfo.Clear();
            memInfo.Add(item: "Error");
            memInfo.Add(item: "Could not parse memory information");
            statusList.Add(item: memInfo);
        }
    }

    private static string GetCommandOutput(string command, string args = null)
    {
        using Process p = new Process();
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;

        p.StartInfo.FileName = command;

        if (args != null)
        {
            p.StartInfo.Arguments = args;
        }

        p.Start();

        // All output is read before WaitForExit, so a child that fills the pipe buffer does not
        // block while the caller waits for it to exit.
        string result = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        return result;
    }

    /// <summary>
    /// Unlike ReadWholeStatusFromFile, only the first line of the file is kept.
    /// </summary>
    private static List<string> ReadStatusFromFile(string name, string filePath)
    {
        List<string> status = new List<string> { name };
        try
        {
            StreamReader sr = new StreamReader(path: filePath);
            status.Add(item: sr.ReadLine());
            sr.Close();
        }
        catch (Exception)
        {
            status.Add(item: "Could not read file.");
        }

        return status;
    }

    /// <summary>
    /// Returns [name, file contents], or [name, "Could not read file."] on any error.
    /// </summary>
    private static List<string> ReadWholeStatusFromFile(string name, string filePath)
    {
        List<string> status = new List<string> { name };
        try
        {
            status.Add(item: File.ReadAllText(path: filePath));
        }
        catch (Exception)
        {
            status.Add(item: "Could not read file.");
        }

        return status;
    }

    /// <summary>
    /// This overload has no label and returns only the text, for callers that build their own row.
    /// </summary>
    private static string ReadWholeStatusFromFile(string filePath)
    {
        try
        {
            return File.ReadAllText(path: filePath);
        }
        catch (Exception)
        {
            return "Could not read file.";
        }
    }
}
