/*
 * Reads and changes the device's network and time zone settings by running shell scripts and
 * commands through /bin/sh. The network information is fetched once on construction and again
 * after each change, and it is served from that cache in between.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    public class SystemSettings
    {
        /// <summary>
        /// Holds the output of getNetinfo.sh split at each '|', with the fields in whatever order
        /// the script prints them.
        /// </summary>
        private string[] _lastConfig;

        public SystemSettings()
        {
            _lastConfig = ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|');
        }

        public string[] GetIp()
        {
            return _lastConfig;
        }

        public void SetDhcp(  )
        {
            ExecuteShellCmd($"sudo /opt/OBNELIN/scripts/setNetwork.sh dhcp");
            _lastConfig = ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|');
        }

        public void SetIp(string ip, string netmask, string gateway)
        {
            ExecuteShellCmd($"sudo /opt/OBNELIN/scripts/setNetwork.sh static {SanitizeArgument(ip)} {SanitizeArgument(netmask)} {SanitizeArgument(gateway)}");
            _lastConfig = ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|');
        }

        public static string GetTimeZone()
        {
            string result = ExecuteShellCmd("cat /etc/timezone");
            // /etc/timezone can read Universal, which is reported as UTC. ExecuteShellCmd has
            // already removed the trailing newline, so the comparison can match.
            if (result == "Universal") return "UTC";
            return result;
        }
        
        public static void SetTimeZone(string timeZone)
        {
            ExecuteShellCmd($"sudo /opt/OBNELIN/scripts/setTimeZone.sh {SanitizeArgument(timeZone)}");
        }

        // Keeps only characters that are safe to pass to the shell
        private static string SanitizeArgument(string value)
        {
            if (value == null) return "";
            return Regex.Replace(value, @"[^A-Za-z0-9_.:/+\-]", "");
        }
        
        private static string ExecuteShellCmd(string cmd)
        {
            using Process proc = new Process
            {
                StartInfo =
                {
                    FileName = "/bin/sh",
                    Arguments = "-c \"" + cmd + "\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            proc.Start();

            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            // Only the last newline is removed, wherever it sits: "a\nb\n" becomes "a\nb", but
            // "a\nb" becomes "ab". Standard error is not captured.
            string result = proc.StandardOutput.ReadToEnd();
            int pos = result.LastIndexOf(System.Environment.NewLine);
            if (pos >= 0) result = result.Substring(0, pos) + result.Substring(pos + System.Environment.NewLine.Length);
            proc.WaitForExit();

            return result;
        }
    }
}
