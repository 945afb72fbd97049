/*
 * Removes "sfc600-" from the lowercased host name and accepts the four remaining characters as a
 * serial when they parse to a positive integer, so "SFC600-0123" gives "0123".
 */
using System;

namespace OBNELIN.ScanfieldManager
{
    public class Utils
    {
        public static bool TryGetSerialNumberFromHostName(string hostName, out string serialNumber)
        {
            serialNumber = "";
            var lowerCaseHost = hostName.ToLower();
            lowerCaseHost = lowerCaseHost.Replace("sfc600-", "");
            // On any other outcome serialNumber stays empty; "0000", for example, fails.
            if (lowerCaseHost.Length == 4)
            {
                if (int.TryParse(lowerCaseHost, out int value))
                    if (value > 0)
                    {
                        serialNumber = lowerCaseHost;
                        return true;
                    }
            }
            return false;
        }
    }
}
