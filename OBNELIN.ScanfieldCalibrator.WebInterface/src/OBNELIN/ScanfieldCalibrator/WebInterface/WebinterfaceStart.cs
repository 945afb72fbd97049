/*
 * Parses the -v and -p options and starts a Nancy self-host on the chosen port. It then blocks
 * until a Unix signal arrives on Linux, or until a console line is entered elsewhere. It disposes
 * the host when the wait ends or startup throws.
 */
using CommandLine;
using System;
using System.Linq;
using System.Reflection;
using Nancy.Hosting.Self;
using Mono.Unix;
using System.Runtime.InteropServices;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    class CmdLineOptions
    {
        [Option('v', "verbose", Default = false, HelpText = "Output lots of diagnostic messages.")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Port 80 is the default when -p is not given, and it is used in the listen URI below.
        /// </summary>
        [Option('p', "port", Default = 80, HelpText = "Port Number of the server.")]
        public int PortNumber { get; set; }
    }

    class Program
    {
        public static CmdLineOptions cmdLineOptions;

        static bool? _isRunningOnTarget = null;
        /// <summary>
        /// Decided once on first use and cached. It is true when the OS description contains linux
        /// in any letter case, and the framework and OS descriptions are printed only on that first
        /// call.
        /// </summary>
        public static bool IsRunningOnTarget
        {
            get
            {
                if (_isRunningOnTarget == null)
                {
                    string fmwName = RuntimeInformation.FrameworkDescription;
                    System.Console.WriteLine($"FrameworkDescription = '{fmwName}'");
                    string osName = RuntimeInformation.OSDescription;
                    System.Console.WriteLine($"OSDescription = '{osName}'");
                    _isRunningOnTarget = osName.ToLowerInvariant().Contains("linux");
                }
                return (bool)_isRunningOnTarget;
            }
        }

        static void Main(string[] args)
        {
            // ########################## CMD LINE PARAMETERS

            var appName = Assembly.GetEntryAssembly().GetName().Name;
            var appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            System.Console.WriteLine($"{appName} v{appVersion}");

            // cmdLineOptions is assigned only in WithParsed. On help or version requests the error
            // handler prints nothing, but the result is still NotParsed, so Main exits below
            // without starting the server.
            var parserResult = Parser.Default.ParseArguments<CmdLineOptions>(args)
                .WithNotParsed(errs =>
                {
                    if (errs.Any(err => err is HelpRequestedError || err is VersionRequestedError))
                        return;
                    System.Console.WriteLine($"FATAL: Could not parse command-line args: {string.Join(" ", args)}");
                    System.Console.WriteLine($"{string.Join("", errs)}");
                })
                .WithParsed(opts =>
                {
                    cmdLineOptions = opts;
                });

            if (parserResult.Tag == CommandLine.ParserResultType.NotParsed)
            {
                return;
            }

            // ########################### Webserver

            Console.WriteLine(IsRunningOnTarget ? "Send SIGTERM to stop gracefully." : "Hit RETURN to stop gracefully.");

            // RewriteLocalhost makes Nancy turn the localhost URI into a wildcard host, so the
            // server listens on all addresses and not only on loopback.
            var hostConfig = new HostConfiguration() { RewriteLocalhost = true };

            var uri = new Uri(string.Format("http://localhost:{0}", cmdLineOptions.PortNumber));
            var nancyHost = new NancyHost(hostConfig, uri);

            try
            {
                Console.WriteLine(string.Format("Listening on port {0}", cmdLineOptions.PortNumber));
                nancyHost.Start();  // start hosting

                if (IsRunningOnTarget)
                {
                    // Blocks until any one of SIGINT, SIGTERM, SIGQUIT or SIGHUP arrives, and each
                    // of them leads to the same shutdown.
                    UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Mono.Unix.Native.Signum.SIGINT), new UnixSignal(Mono.Unix.Native.Signum.SIGTERM), new UnixSignal(Mono.Unix.Native.Signum.SIGQUIT), new UnixSignal(Mono.Unix.Native.Signum.SIGHUP) });
                }
                else
                {
                    Console.ReadLine();
                }
                Console.WriteLine("Stopping Nancy");
            }
            finally
            {
                // Disposing the host stops it, whether the wait ended normally or Start threw.
                if (nancyHost != null)
                    nancyHost.Dispose();
            }
        }
    }
}
