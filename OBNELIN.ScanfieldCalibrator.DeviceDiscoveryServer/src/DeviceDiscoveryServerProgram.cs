/*
 * Entry point that parses the command line into shared options, starts the discovery responder and
 * then keeps the process alive until told to stop. On Linux it blocks waiting for Unix signals:
 * SIGHUP restarts the responder, and the other trapped signals end the loop. Ending the loop
 * leaves the using block, which disposes the responder and so stops its listener tasks. On any
 * other OS it sleeps forever. The IsRunningOnTarget check is shared with the responder, which uses
 * it to decide how the host name is found.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CommandLine;

namespace OBNELIN.ScanfieldCalibrator.DeviceDiscoveryServer
{
    public static class DeviceDiscoveryServerProgram
    {
        /// <summary>
        /// Starts as an all-default instance and is replaced only when parsing succeeds; every
        /// later read, including those in the responder, goes through this property.
        /// </summary>
        public static CmdLineOptions CmdLineOptions { get; set; } = new CmdLineOptions();
        /// <summary>
        /// Null until IsRunningOnTarget is first read; caching the result means the descriptions
        /// are printed and the OS test is run just once.
        /// </summary>
        private static bool? _isRunningOnTarget = null;
        public static bool IsRunningOnTarget
        {
            get
            {
                if (_isRunningOnTarget == null)
                {
                    var fd = RuntimeInformation.FrameworkDescription;
                    Console.WriteLine("FrameworkDescription = '" + fd + "'");

                    var osd = RuntimeInformation.OSDescription;
                    Console.WriteLine("OSDescription = '" + osd + "'");
                    // Any OS description containing "linux" in any letter case counts as the
                    // target, so a description starting "Linux" gives true and one naming Windows
                    // gives false.
                    _isRunningOnTarget = osd.ToLowerInvariant().Contains("linux");
                }
                return _isRunningOnTarget.Value;
            }
        }

        static void Main(string[] args)
        {
            CommandLine.Parser.Default.ParseArguments<CmdLineOptions> (args)
                .WithNotParsed<CmdLineOptions> (errs => { 
                    Console.WriteLine ("FATAL: Could not parse command-line args: " + string.Join(" ", args));
                    Console.WriteLine (string.Join ("", errs) ?? "");
                })
                .WithParsed<CmdLineOptions> (opts => CmdLineOptions = opts);

            Console.WriteLine ("{0} v{1}",
                                Assembly.GetEntryAssembly().GetName().Name,
                                Assembly.GetEntryAssembly().GetName().Version.ToString());

            if (CmdLineOptions.Verbose)
                Console.WriteLine ("Send SIGTERM to stop gracefully{0}.",
                                                (IsRunningOnTarget?", or SIGHUP to restart":""));
            try
            {
                // Constructing the responder fills in the host name and serial number that Start
                // puts into every reply, so construction must come before Start; disposing it when
                // the block ends calls Stop.
                using (var responder = new Responder())
                {
                    Responder.Start (CmdLineOptions.Interface);

                    if (IsRunningOnTarget)
                    {
                        // Setup Unix-specific handling of certain signals, particularly SIGHUP (restart)
                        // and SIGTERM (terminate gracefully) ...
                        Mono.Unix.UnixSignal[] signals = new Mono.Unix.UnixSignal[] {
                            new Mono.Unix.UnixSignal (Mono.Unix.Native.Signum.SIGHUP),
                            new Mono.Unix.UnixSignal (Mono.Unix.Native.Signum.SIGINT),
                            new Mono.Unix.UnixSignal (Mono.Unix.Native.Signum.SIGTERM),
                            new Mono.Unix.UnixSignal (Mono.Unix.Native.Signum.SIGUSR1),
                            new Mono.Unix.UnixSignal (Mono.Unix.Native.Signum.SIGUSR2),
                        };

                        bool keepGoing = true;
                        while (keepGoing)
                        {
                            if (CmdLineOptions.Verbose)
                                Console.WriteLine ("Waiting on signals ...");
                            int which = Mono.Unix.UnixSignal.WaitAny(signals);
                            // WaitAny returns the index of the signal that fired; only indices
                            // inside the array are acted on, and anything else just loops back to
                            // waiting.
                            if (which >= 0 && which < signals.Length)
                            {
                                // Index 0 is SIGHUP because it is the first array entry, so the
                                // array order decides which signal restarts; reordering the array
                                // changes behaviour.
                                if (which == 0)
                                {
                                    if (CmdLineOptions.Verbose)
                                        Console.WriteLine ("{0}: Restarting on {1}", Assembly.GetEntryAssembly().GetName().Name,
                                                                                        signals[which].Signum.ToString());
                                    // We trap SIGHUP for a restart ...
                                    Responder.Restart (CmdLineOptions.Interface);
                                }
                                else
                                {
                                    // SIGINT, SIGTERM, SIGUSR1 and SIGUSR2 all end the loop, after
                                    // which the responder is disposed as the using block exits.
                                    Console.WriteLine ("{0}: Dying gracefully of {1}", Assembly.GetEntryAssembly().GetName().Name,
                                                                                           signals[which].Signum.ToString());
                                
                                    // Causes termination ...
                                    keepGoing = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // On this path the only exit is killing the process, so the responder is
                        // never disposed here.
                        Console.WriteLine ("Not running on Mono platform! Blocking with infinite Sleep: send SIGTERM to terminate.");
                        
                        // This will obviously block forever until we get sent a signal (like real Linux):
                        Thread.Sleep (Timeout.Infinite);
                    }
                }
            }
            catch (AggregateException ae)
            {
                // Only AggregateException is handled here; any other exception type propagates out
                // of Main.
                Console.WriteLine("Main() caught ...");
                Console.WriteLine(ae);
            }
        }
    }
}
