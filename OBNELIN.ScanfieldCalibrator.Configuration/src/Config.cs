using System.IO;
using Newtonsoft.Json;
using NLog;

namespace OBNELIN.ScanfieldCalibrator.Configuration
{
    // essentially a struct
    public class ImagerConfig
    {
        public string Model { get; set; } = "SFC600";  // unique and required
        public string SerialNumber { get; set; } = "0000"; // auslesen ? optional und eher future proof
        public string MotorController { get; set; } = "OBNELIN.ScanfieldCalibrator.Device.AerotechMotorController"; // unique and required
        public string Camera { get; set; } = "OBNELIN.ScanfieldCalibrator.Device.MitsubishiKD6Camera"; // unique and required
        public string FrameGrabber { get; set; } = "OBNELIN.ScanfieldCalibrator.Device.SisoMicroEnableFrameGrabber"; // unique and required
        /// <summary>
        /// Counted in motor steps, whereas the velocities and accelerations below are given in m/s
        /// and m/s^2.
        /// </summary>
        public double SizeX { get; set; } = 617185; // x-axis travel range in steps, by config
        public double SizeY { get; set; } = 619760; // y-axis travel range in steps, by config
        public double HomeOffsetX { get; set; } = -2500; // x-axis home offset in steps, by config
        public double HomeOffsetY { get; set; } = 0; // Y-axis home offset in steps, by config
        public double HomeVelocity { get; set; } = 0.01; // homing velocity in m/s, by config
        public double FastVelocity { get; set; } = 0.1; // m/s, by config
        public double FastAcceleration { get; set; } = 0.0000001; // m/s^2, by config
        public double ScanVelocity { get; set; } = 0.025; // m/s, set by user
        public double ScanAcceleration { get; set; } = 0.0000001; // m/s^2, set by user?
    }

    public class SFCConfig
    {
        private const string _pathName = "/home/sfc/Configs/";
        private const string _imagerConfigFile = "/home/sfc/Configs/ImagerConfig.json";
        private const string _touchDisplayConfigFile = "/home/sfc/Configs/TouchDisplayConfig.json";
        private const string _temperatureSensorConfigFile = "/home/sfc/Configs/TemperatureSensorConfig.json";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built once on first use of SFCConfig, so the folder and the default files are created at
        /// that moment, and any I/O or JSON error surfaces as a type initialization exception.
        /// </summary>
        public static SFCConfig Instance { get; private set; } = new();
        public ImagerConfig ImagerConfig { get; }
        public TouchDisplayConfig TouchDisplayConfig { get; }
        public TemperatureControllerConfig TemperatureSensorConfig { get; }

        public SFCConfig()
        {
            // Must run before any write, since File.WriteAllText does not create missing folders.
            if (!Directory.Exists(_pathName))
            {
                Directory.CreateDirectory(_pathName);
            }

            if (File.Exists(_imagerConfigFile))
            {
                _logger.Info($"DeserializeObject() {_imagerConfigFile}");
                // A file that holds only "null" deserializes to null, leaving ImagerConfig null;
                // properties absent from the JSON keep their defaults from ImagerConfig.
                ImagerConfig = JsonConvert.DeserializeObject<ImagerConfig>(File.ReadAllText(_imagerConfigFile));
            }
            else
            {
                ImagerConfig = new();
                // Writes the defaults straight away, so on the next start the file exists and gets
                // read in place of these defaults.
                WriteImageConfig();
            }

            if (File.Exists(_touchDisplayConfigFile))
            {
                _logger.Info($"DeserializeObject() {_touchDisplayConfigFile}");
                TouchDisplayConfig = JsonConvert.DeserializeObject<TouchDisplayConfig>(File.ReadAllText(_touchDisplayConfigFile));
            }
            else
            {
                TouchDisplayConfig = new TouchDisplayConfig();
                File.WriteAllText(_touchDisplayConfigFile, JsonConvert.SerializeObject(TouchDisplayConfig));
            }

            if (File.Exists(_temperatureSensorConfigFile))
            {
                _logger.Info($"DeserializeObject() {_temperatureSensorConfigFile}");
                TemperatureSensorConfig = JsonConvert.DeserializeObject<TemperatureControllerConfig>(File.ReadAllText(_temperatureSensorConfigFile));
            }
            else
            {
                TemperatureSensorConfig = new TemperatureControllerConfig();
                File.WriteAllText(_temperatureSensorConfigFile, JsonConvert.SerializeObject(TemperatureSensorConfig));
            }
        }

        /// <summary>
        /// Persists ImagerConfig with its current values, so callers that change it at runtime call
        /// this to keep the change across restarts.
        /// </summary>
        public void WriteImageConfig()
        {
            File.WriteAllText(_imagerConfigFile, JsonConvert.SerializeObject(ImagerConfig));
        }

        /// <summary>
        /// Reads a settings file of /home/sfc/Configs, or writes it with T's defaults when absent.
        /// </summary>
        public static T ReadConfig<T>(string fileName) where T : new()
        {
            var path = _pathName + fileName;
            if (File.Exists(path))
            {
                _logger.Info($"DeserializeObject() {path}");
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            var config = new T();
            File.WriteAllText(path, JsonConvert.SerializeObject(config));
            return config;
        }
    }

    public class TemperatureControllerConfig
    {
        public string TemperatureController { get; set; } = "OBNELIN.ScanfieldCalibrator.Device.TLog20TemperatureController"; // unique and required
        public string TemperatureControllerPort { get; set; } = "/dev/ttyUSB0"; // required
        /// <summary>
        /// Get-only, so a loaded file never replaces these three names; SerialNumbers is settable
        /// and is expected to hold one entry per location, in the same order.
        /// </summary>
        public string[] Locations { get; } = { "Axis Front", "Axis Rear", "Box Top" }; // required
        public string[] SerialNumbers { get; set; } = { "", "", "" }; // auslesen ? optional und eher future proof
    }

    public class TouchDisplayConfig
    {
        public string TouchDisplay { get; set; } = "OBNELIN.ScanfieldCalibrator.Device.EAuniTFTTouchDisplay"; // unique and required
        public string TouchDisplayPort { get; set; } = "/dev/ttyACM0"; // required
    }
}
