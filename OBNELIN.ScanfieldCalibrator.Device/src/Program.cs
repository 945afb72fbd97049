/*
 * Starts a gRPC server on all interfaces, then sets up and homes the imager singleton and keeps
 * the process alive until told to stop. Main hooks an unhandled-exception logger, logs the
 * executable's version, starts the server, and inside a using block calls Init, runs an
 * end-of-init shell script and homes the imager. On Linux it then waits on Unix signals: SIGUSR1
 * refreshes the touch display and SIGINT, SIGTERM, SIGQUIT or SIGHUP ends the wait. Elsewhere, one
 * console line ends it. After the using block disposes the singleton, the server is shut down and
 * 0 is returned.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NLog;
using Grpc.Core;
using OBNELIN.ScanfieldCalibrator.Rpc;
using Grpc.Core.Interceptors;
using Mono.Unix;
using Mono.Unix.Native;
using System.Reflection;


namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class Program
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        private static Server _server;
        /// <summary>
        /// Null until IsRunningOnTarget is first read; the result is cached, so the runtime and OS
        /// descriptions are printed only once.
        /// </summary>
        private static bool? _isRunningOnTarget = null;

        public static bool IsRunningOnTarget
        {
            get
            {
                if (!_isRunningOnTarget.HasValue)
                {
                    string runtime = RuntimeInformation.FrameworkDescription;
                    Console.WriteLine("FrameworkDescription = '" + runtime + "'");

                    string os = RuntimeInformation.OSDescription;
                    Console.WriteLine("OSDescription = '" + os + "'");

                    // Any OS description containing "linux", in any letter case, counts as the
                    // target.
                    _isRunningOnTarget = os.ToLowerInvariant().Contains("linux");
                }

                return _isRunningOnTarget.Value;
            }
        }
        private static void StartServer()
        {
            string host = "0.0.0.0";
            int port = 49184;

            _logger.Info($"Starting RPC server: Hostname='{host}' Port={port}...");

            var server = new Server();
            server.Services.Add(SfcService.BindService(new SfcServer()).Intercept(new ExceptionInterceptor()));
            server.Ports.Add(new ServerPort(host, port, ServerCredentials.Insecure));

            _server = server;
            _server.Start();

            _logger.Info("RPC server started");
        }

        private static void StopServer()
        {
            _logger.Info("Stopping RPC server...");

            // Blocking shutdown call
            _server.ShutdownAsync().Wait();

            _logger.Info("RPC server stopped");
        }

        /// <summary>
        /// An exception after StartServer leaves Main; the finally still logs the goodbye line, but
        /// StopServer runs only on the normal path.
        /// </summary>
        public static int Main()
        {
            _logger.Info("Hello. My name is 'Scanfield Calibrator'");

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionEventHandler);

            // Log the current version and the original filename.
            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _logger.Info(versionInfo.OriginalFilename + " " + version);

            StartServer();

            try
            {
                // The singleton is disposed at the end of this block, before StopServer, so the
                // RPC server is still up while the imager shuts down.
                using (var sfc = SFC.Instance)
                {
                    _logger.Info("Initializing Imager...");
                    sfc.Init();
                    _logger.Info("Initialized Imager...");

                    try 
                    {
                        // A failure here is only logged, and homing still follows.
                        SFC.ExecuteShellCmd("sudo /opt/OBNELIN/scripts/setEndOfInit.sh");
                    }
                    catch (Exception e)
                    {
                        _logger.Error("call to /opt/OBNELIN/scripts/setEndOfInit.sh failed: " + e.Message);
                    }
                    _logger.Info("Homing Imager...");
                    sfc.Imager.Home();
                    _logger.Info("Homed Imager...");

                    if (IsRunningOnTarget)
                    {
                        var running = true;
                        // Registered once for the whole loop: a signal that comes while the loop is
                        // not waiting is counted and taken at the next turn without waiting.
                        var signals = new[] {
                            new UnixSignal(Signum.SIGUSR1),
                            new UnixSignal(Signum.SIGINT),
                            new UnixSignal(Signum.SIGTERM),
                            new UnixSignal(Signum.SIGQUIT),
                            new UnixSignal(Signum.SIGHUP),
                        };
                        while (running)
                        {
                            // Reset returns whether the signal arrived since its last reset and
                            // clears it, so a pending signal is taken without blocking. FindIndex
                            // takes the lowest index, so SIGUSR1 is handled first when several are
                            // pending.
                            int signalIndex = Array.FindIndex(signals, signal => signal.Reset());
                            if (signalIndex < 0)
                            {
                                // WaitAny blocks until one of the signals arrives and returns its
                                // index. The Reset after it clears that signal so the next turn
                                // does not handle it again.
                                signalIndex = UnixSignal.WaitAny(signals);
                                signals[signalIndex].Reset();
                            }

                            switch (signalIndex)
                            {
                                // SIGUSR1 received. Update display
                                case 0:
                                    sfc.TouchDisplay?.Update();
                                    break;

                                // SIGINT, SIGTERM, SIGQUIT, SIGHUP received. Shutdown
                                default:
                                    running = false;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Off target, any line typed on the console, or end of input, ends the run
                        // as a shutdown signal would.
                        Console.ReadLine();
                    }
                }

                _logger.Info("Imager has shut down gracefully");
                StopServer();

                return 0;
            }
            finally
            {
                _logger.Info("Terminating SFC. Bye");
            }
        }

        private static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            _logger.Error("SFC encountered the following error");
            _logger.Error("Stack Trace");
            _logger.Error(e.StackTrace);
            _logger.Error("Message");
            // Messages are logged from the outermost exception down its InnerException chain,
            // while the stack trace above is only the outermost one's.
            while (e != null)
            {
                _logger.Error(e.Message);
                e = e.InnerException;
            }
        }
    }
}
