/*
 * Command-line switches parsed into one object that the program reads through a shared static
 * property; the verbose and all-traffic switches only add console output.
 */
namespace OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer {
    public class CmdLineOptions {
        [CommandLine.Option('v', "verbose", Required = false, Default = false,
                            HelpText = "Output lots of diagnostic messages.")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Compared against each adapter's Description, not its Name; when null or empty, every
        /// eligible adapter gets listeners.
        /// </summary>
        [CommandLine.Option('i', "interface", Required = false,
                            HelpText = "Defines the interface to use.")]
        public string Interface { get; set; }

        [CommandLine.Option('a', "alltraffic", Required = false, Default = false,
                            HelpText = "Show *all* received packets.")]
        public bool AllTraffic { get; set; }
    }
}
