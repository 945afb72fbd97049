/*
 * Process-wide singleton that holds the imager and, once Init has run, the temperature controller
 * and touch display. Its private constructor runs shell commands when Instance is first touched,
 * reading the kernel command line and the device mounted at / to set PartitionLabel and
 * BootedImageID. Init starts the imager first, then creates the other two devices by reflection
 * from type names in SFCConfig. Shutdown stops them again in the order imager, display,
 * controller.
 */
using System;
using Mono.Unix.Native;
using NLog;
using OBNELIN.ScanfieldManager;
using System.Diagnostics;
using Mono.Unix;
using OBNELIN.ScanfieldCalibrator.Configuration;
using System.Reflection;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public sealed class SFC : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Because the constructor runs during static initialization, a failing int.Parse there
        /// surfaces as a TypeInitializationException on the first access to Instance.
        /// </summary>
        public static SFC Instance { get; } = new SFC();

        public ITouchDisplay TouchDisplay { get; set; }
        public ITemperatureController TemperatureController { get; set; }

        public Imager Imager { get; } = new Imager();

        public string PartitionLabel { get; private set; } = string.Empty;
        public int BootedImageID { get; private set; } = 0;

        private const int _recoverDeviceID = 3;

        private TouchDisplayConfig _touchDisplayConfig;
        private TemperatureControllerConfig _temperatureSensorConfig;

        private SFC()
        {
            PartitionLabel = ExecuteShellCmd("cat /proc/cmdline | awk '{print $1}' | cut -d- -f2");
            // Determin active Image ID from mounted rootfs
            string cmd = "mount | grep ' / ' | cut -d' ' -f1 | sed -e 's/\\/...\\/...//'";
            // The output of the shell pipeline must parse as an integer, and _recoverDeviceID is
            // subtracted from it. For example, an output of "5" gives BootedImageID 2.
            BootedImageID = int.Parse(ExecuteShellCmd(cmd)) - _recoverDeviceID;
        }

        public void Dispose()
        {
            Shutdown();
        }

        public void Init()
        {
            Imager.Init();
            Imager.CheckSerialNumber();

            _temperatureSensorConfig = SFCConfig.Instance.TemperatureSensorConfig;
            // A string type pattern matches only a non-null value. With a null type name, no
            // controller is created and the property keeps its earlier value. If Type.GetType
            // cannot resolve the name, it returns null and GetAssembly throws
            // ArgumentNullException.
            switch (_temperatureSensorConfig.TemperatureController)
            {
                case string tempControllerTypeName:
                    _logger.Info("Initializing imager with temperature controller type: '{0}'", tempControllerTypeName);
                    Assembly tempControllerAssembly = Assembly.GetAssembly(Type.GetType(tempControllerTypeName));
                    TemperatureController = (ITemperatureController)tempControllerAssembly.CreateInstance(tempControllerTypeName);
                    TemperatureController.Init(_temperatureSensorConfig.TemperatureControllerPort);
                    break;
            }

            _touchDisplayConfig = SFCConfig.Instance.TouchDisplayConfig;
            switch (_touchDisplayConfig.TouchDisplay)
            {
                case string touchDisplayTypeName:
                    _logger.Info("Initializing imager with touch display type: '{0}'", touchDisplayTypeName);
                    Assembly touchDisplayAssembly = Assembly.GetAssembly(Type.GetType(touchDisplayTypeName));
                    TouchDisplay = (ITouchDisplay)touchDisplayAssembly.CreateInstance(touchDisplayTypeName); 
                    TouchDisplay.Init(_touchDisplayConfig.TouchDisplayPort);
                    break;
            }
        }

        /// <summary>
        /// Display and controller are set to null after shutdown, so a second call, such as via
        /// Dispose, skips them. Imager is never cleared, so its Shutdown runs on every call.
        /// </summary>
        public void Shutdown()
        {
            // Explicitely dispose in correct order
            Imager?.Shutdown();

            TouchDisplay?.Shutdown();
            TouchDisplay = null;

            TemperatureController?.Close();
            TemperatureController = null;
        }

        /// <summary>
        /// Runs cmd through /bin/sh -c and returns its standard output with every newline removed,
        /// so multi-line output comes back joined into one string. Output is read to the end before
        /// WaitForExit. Standard error is not redirected.
        /// </summary>
        public static string ExecuteShellCmd(string cmd)
        {
            _logger.Info("ExecuteShellCmd [" + cmd + "]");

            using var proc = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/sh",
                    Arguments = "-c \"" + cmd + "\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            proc.Start();
            string result = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return result.Replace(Environment.NewLine, "");
        }
    }
}
