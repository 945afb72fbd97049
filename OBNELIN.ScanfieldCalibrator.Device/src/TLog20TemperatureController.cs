using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using OBNELIN.ScanfieldCalibrator.Configuration;
using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public sealed class TLog20TemperatureController : ITemperatureController, IDisposable
    {
        private static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly Logger _tempLogger = LogManager.GetLogger("temperatureLogger");
        /// <summary>Port name to which temperature controller is connected.</summary>
        private string _portName;
        /// <summary>Object to handle timing for polling temperature from sensors.</summary>
        private Timer _tempTimer;
        /// <summary>Serial port used to communicate with the device.</summary>
        private SerialPort _serialPort;
        /// <summary>Separate thread for processing protocol messages.</summary>
        private Task _protocolTask;
        /// <summary>Flag to stop protocol task.</summary>
        private bool _stopTask = false;
        /// <summary>Dictionary for location names along with it's serial numbers.</summary>
        private Dictionary<string, string> _locationSNs;
        /// <summary>Dictionary for serial numbers along with it's temperatures.</summary>
        private ConcurrentDictionary<string, double> _sNtemperatures;
        /// <summary>
        /// Read serial numbers and locations from configuration file <see cref="SFCConfig.Instance.TemperatureSensorConfig"/> <br />
        /// Initialize serial port and open <br />
        /// Read values using protocol task
        /// </summary>
        public void Init(string portName)
        {
            //not using using to allow serial port to be kept open
            this._portName = portName;
            // The settings are fixed; NewLine "\r" makes ReadLine split on carriage returns.
            _serialPort = new SerialPort()
            {
                PortName = _portName,
                BaudRate = 4800,
                Parity = Parity.None,
                StopBits = StopBits.One,
                DataBits = 8,
                Handshake = Handshake.None,
                ReadTimeout = 1000,
                NewLine = "\r",
            };

            //initialize location, serialnumbers, temperatures
            _locationSNs = new Dictionary<string, string>();
            _sNtemperatures = new ConcurrentDictionary<string, double>();
            // Locations and SerialNumbers are paired by index; a duplicate location makes Add
            // throw.
            for (int i = 0; i < SFCConfig.Instance.TemperatureSensorConfig.Locations.Length; i++)
            {
                _locationSNs.Add(SFCConfig.Instance.TemperatureSensorConfig.Locations[i], SFCConfig.Instance.TemperatureSensorConfig.SerialNumbers[i]);
                // Every sensor starts at 0 until its first reading arrives.
                _sNtemperatures.TryAdd(SFCConfig.Instance.TemperatureSensorConfig.SerialNumbers[i], 0);
                _logger.Info(SFCConfig.Instance.TemperatureSensorConfig.Locations[i] + " " + SFCConfig.Instance.TemperatureSensorConfig.SerialNumbers[i]);
            }

            //open and protocol message in a task to read serial values
            _stopTask = false;
            _serialPort.Open();
            _protocolTask = Task.Run(() => 
            { 
                // The flag is only checked between lines, so Close may wait up to a read timeout;
                // a read timeout or a short or malformed line only skips to the next line.
                while (!_stopTask)
                {
                    try
                    {
                        string serialData = _serialPort.ReadLine();
                        if (serialData.StartsWith("I"))
                        {
                            // An "I" line carries the serial number at offset 7, and a "V" line must
                            // follow with the value for it.
                            string serialNumber = serialData.Substring(7, 12);
                            serialData = _serialPort.ReadLine();
                            if (serialData.StartsWith("V"))
                            {
                                // Four hex digits in hundredths of a degree; 0x0964 = 2404 gives
                                // 24.04.
                                double decValue = Int32.Parse(serialData.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                                // A serial number not in the configuration is still stored, but
                                // nothing reads it back.
                                _sNtemperatures[serialNumber] = decValue / 100.0;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is TimeoutException or FormatException or ArgumentOutOfRangeException)
                    {
                    }
                }
            });
            
            _logger.Info("serial port [" + _portName + "] opened");
            SetTimer();
        }

        public void Close()
        {
            _tempTimer.Stop();
            _stopTask = true;
            _protocolTask.Wait();
            _serialPort.Close();
            _logger.Info("serial port [" + _portName + "] closed");
        }

        public void Dispose()
        {
            Close();
        }

        public IEnumerable<string> GetLocations()
        {
            return _locationSNs.Select(n => n.Key);
        }

        public double GetTemp(string location)
        {
            try
            {              
                // Unknown locations give 0.0 through the caught KeyNotFoundException.
                return _sNtemperatures[_locationSNs[location]];
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        public IEnumerable<double> GetTemp()
        {
            foreach (var eachSN in _locationSNs.Select(n => n.Value))
            {
                // An empty serial number gives 0.0 instead of a lookup.
                if (eachSN.Length > 0)
                    yield return _sNtemperatures[eachSN];
                else
                    yield return 0.0;
            }
        }

        public override string ToString()
        {
            return String.Join(", ", Get().Select(n => $"{n.Item1}:{n.Item2:0.00}°C"));
        }

        private IList<Tuple<string, double>> Get()
        {
            try
            {
                // If any lookup fails, every location is reported as 0.0.
                return _locationSNs.Select(n => new Tuple<string, double>(n.Key,_sNtemperatures[n.Value])).ToList();
            }
            catch (Exception)
            {
                return _locationSNs.Select(n => new Tuple<string, double>(n.Key, 0.0)).ToList();
            }
        }

        /// <summary>
        /// Timer to start at every next minute <br />
        /// Gets temperatures and log them
        /// </summary>
        private void SetTimer()
        {
            int syncIntervalInSeconds = 60;
            DateTime dt = DateTime.UtcNow;
            int sec = dt.Minute * 60 + dt.Second;
            // Seconds to the next full minute: at 12:34 past the hour, sec 754, this gives 780 -
            // 754 = 26.
            int seconds = ((sec / syncIntervalInSeconds) + 1) * syncIntervalInSeconds - sec;

            // Create a timer with a next expected minute interval
            _tempTimer = new System.Timers.Timer(seconds * 1000);
            // Hook up the Elapsed event for the timer.
            _tempTimer.Elapsed += OnTemperatureControllerTimerEvent;
            // One-shot timer; each tick creates a new one, realigning to the minute and avoiding
            // drift.
            _tempTimer.AutoReset = false;
            _tempTimer.Enabled = true;
        }

        /// <summary>Event called every minute to measure temperature and to log it</summary>
        /// <param name="source">The object that raised the event</param>
        /// <param name="e">The event data</param>
        private void OnTemperatureControllerTimerEvent(Object source, ElapsedEventArgs e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var t in GetTemp())
            {
                stringBuilder.Append($"{t:0.00} ");
            }
            _tempLogger.Info(stringBuilder);
            SetTimer();
        }
    }
}
