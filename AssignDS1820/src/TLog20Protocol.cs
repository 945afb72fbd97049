/*
 * Holds the sensor configuration types and a reader for a serial temperature logger.
 * TLog20Protocol.Open opens the port and starts a background task that scans for a marker byte.
 * The task parses a fixed-layout pair of telegrams into a serial number and a temperature, then
 * raises CallbackOwSensorHandler with the result. Close stops that task and then closes the port.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace AssignDS1820
{
    public class TemperatureControllerConfig
    {
        public string TemperatureController { get; set; } =
            "OBNELIN.ScanfieldCalibrator.Device.TLog20TemperatureController";
        public string TemperatureControllerPort { get; set; }
            = "/dev/ttyUSB0";
        /// <summary>
        /// Three fixed location names; index i pairs with SerialNumbers[i], and an empty string
        /// there means no sensor is assigned.
        /// </summary>
        public string[] Locations { get; } = {
            "Axis Front",
            "Axis Rear",
            "Box Top"
        };
        public string[] SerialNumbers { get; set; } = { "", "", "" };
    }

    public class TemperatureSensor
    {
        public string SerialNumber { get; set; }
        public double Temperature { get; set; }
    }

    public class TLog20Protocol
    {
        private SerialPort? _serialPort;
        private Task? _readTask;
        /// <summary>
        /// Checked once per loop pass, so after Close sets it the reader still finishes any
        /// telegram it is reading, each read blocking up to the one-second timeout.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// One instance is reused for every telegram, so handlers see its fields overwritten by the
        /// next one and must copy what they keep.
        /// </summary>
        TemperatureSensor _tempSensor = new TemperatureSensor();
        /// <summary>
        /// Receive buffers, also reused: 12 ASCII characters of serial number here and 4 hex digits
        /// of temperature below.
        /// </summary>
        byte[] _ds1820Ident = new byte[12];
        byte[] _ds1820Temp = new byte[4];

        public void Open(string serialName)
        {
            // 4800 baud, 8 data bits, no parity, one stop bit and no flow control; reads and
            // writes give up after one second.
            _serialPort = new SerialPort
            {
                PortName = serialName,
                BaudRate = 4800,
                Parity = Parity.None,
                StopBits = StopBits.One,
                DataBits = 8,
                Handshake = Handshake.None,
                ReadTimeout = 1000,
                WriteTimeout = 1000

            };
#pragma warning restore CS8604 // Possible null reference argument.

            _serialPort.Open();

            _forceClose = false;
            // Reads block up to the one-second ReadTimeout; a timeout or a corrupted temperature
            // field drops that telegram and the reader waits for the next marker byte.
            _readTask = Task.Run(() =>
            {
                while (!_forceClose)
                {
                    try
                    {
                        int b = _serialPort.ReadByte();
                        // 0x49 is ASCII I; any other byte is discarded, which lets the reader
                        // resynchronise after a dropped telegram.
                        if (b == 0x49)
                        {
                            // this is the start of a DS18201 telegram
                            // CALL: 49 4E 46 4F 2D 42 41 52 4E 53 54 45 41 44 0D 0A 
                            // response: INFO-B AST12345678 ....
                            //           49 4E 46 4F 2D 42 20 41 53 54 31 32 33 34 35 36 37 38 0D 0A

                            // the first 6 are not interesting
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();

                            for (int i = 0; i < 12; i++)
                            {
    #pragma warning disable CS8604 // Possible null reference argument.
                                _ds1820Ident[i] = (byte)_serialPort.ReadByte();
    #pragma warning restore CS8604 // Possible null reference argument.
                            }
                            // The serial is the 12 received bytes read as ASCII, so any byte above
                            // 0x7F becomes a question mark.
                            _tempSensor.SerialNumber = Encoding.ASCII.GetString(_ds1820Ident);

                            // callback reads additional 2 bytes with CRLF
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();

                            // next telegram: <020>30B<EA>||<EF>C<EA>0025^M^J
                            //                3C 30 32 30 3E 33 30 42 84 D2 00 02 7C D7 00 02 43 84 D2 30 30 32 35 0D 0A
                            // first 6 bytes are not of interest
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();
                            _ = _serialPort.ReadByte();

                            for (int i = 0; i < 4; i++)
                            {
    #pragma warning disable CS8604 // Possible null reference argument.
                                _ds1820Temp[i] = (byte)_serialPort.ReadByte();
    #pragma warning restore CS8604 // Possible null reference argument.
                            }
                            // The four characters are parsed as hexadecimal and then divided by
                            // 100 as a double: 0925 gives 0x925 = 2341, i.e. 23.41. A non-hex
                            // character throws FormatException, and the telegram is dropped.
                            _tempSensor.Temperature = int.Parse(Encoding.ASCII.GetString(_ds1820Temp),
                                System.Globalization.NumberStyles.HexNumber);
                            _tempSensor.Temperature = _tempSensor.Temperature / 100;

                            // callback reads additional 3 bytes
                            _ = _serialPort.ReadByte();

                            _ = _serialPort.ReadByte();

                            _ = _serialPort.ReadByte();

                            #region OW-Sensor-Event
                            // Raised synchronously on the reader task, so no further bytes are
                            // read until every handler returns.
                            CallbackOwSensorHandler(this, _tempSensor);
                            #endregion
                        }
                    }
                    catch (Exception ex) when (ex is TimeoutException or FormatException)
                    {
                    }
                }
            });
        }

        public void Close()
        {
            _forceClose = true;
            // Waits for the reader to leave its loop before closing the port it reads from.
            _readTask?.Wait();
            _serialPort?.Close();
        }

        public event EventHandler<TemperatureSensor>? CallbackOwSensorHandler;
    }
}
