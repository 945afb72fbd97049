/*
 * Lets an operator pair temperature sensors seen on a serial line with named locations, and stores
 * the pairing as JSON. Main loads the saved configuration, or defaults if no file exists, and
 * starts a TLog20Protocol reader. The reader's events fill _serialNumbers with each newly seen
 * serial number. Main then loops: it lists up to three seen sensors, shows each location with its
 * assigned serial, and applies the typed command. _serialNumbers is written from the reader's
 * background task while the console loop reads it.
 */
using System.IO.Ports;
using System;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AssignDS1820
{
    internal class Program
    {
        /// <summary>
        /// Holds the location names and, at the same index, the serial assigned there; it reaches
        /// disk only through the s command.
        /// </summary>
        static TemperatureControllerConfig TemperatureSensorConfig;
        /// <summary>
        /// Serial numbers reported by the sensor reader, in order of first appearance; null marks a
        /// slot not yet filled.
        /// </summary>
        static string[] _serialNumbers;
        static string _serialNumber;

        static void Main(string[] args)
        {
            const string jsonFilename = "/home/sfc/Configs/TemperatureSensorConfig.json";
            const int sleepMSec = 1000;

            if (File.Exists(jsonFilename))
            {
                TemperatureSensorConfig = JsonConvert.DeserializeObject<TemperatureControllerConfig>(
                    File.ReadAllText(jsonFilename)!)!;
            }
            else
            {
                TemperatureSensorConfig = new TemperatureControllerConfig();
            }


            // One slot per configured serial number, so at most that many distinct sensors are
            // remembered.
            _serialNumbers = new string[TemperatureSensorConfig.SerialNumbers.Length];

            var tempSensor = new TLog20Protocol();
            tempSensor.CallbackOwSensorHandler += OnTemperatureSensorEvent;

            tempSensor.Open("/dev/ttyUSB0");
            // Gives the reader a second to receive telegrams before the first listing is printed.
            Thread.Sleep(sleepMSec);
            string? input = ".";

            while (!input.Equals("q"))
            {
                // The first unassigned sensor found in the listing becomes the one a location
                // number assigns; if every listed sensor is assigned, a number entry leaves that
                // location unassigned.
                _serialNumber = null;

                System.Console.WriteLine();
                // Lists at most three sensors, even if the configuration has more slots.
                for (int i = 0; i < _serialNumbers.Length && i < 3; i++)
                {
                    // A sensor counts as assigned when its serial already appears at any location.
                    if (Array.IndexOf(
                            TemperatureSensorConfig.SerialNumbers, _serialNumbers[i]) == -1)
                    {
                        if (_serialNumber == null)
                        {
                            System.Console.WriteLine(_serialNumbers[i] + " *");
                            _serialNumber = _serialNumbers[i];
                        }
                        else
                        {
                            System.Console.WriteLine(_serialNumbers[i]);
                        }
                    }
                    else
                    {
                        System.Console.WriteLine(_serialNumbers[i] + " assigned");
                    }
                }

                System.Console.WriteLine();
                for (int i = 0; i < TemperatureSensorConfig.Locations.Length; i++)
                {
                    // The location name is left-aligned in ten characters, e.g. "1) Axis Front []"
                    // before anything is assigned.
                    System.Console.WriteLine(
                        $"{i + 1}) {TemperatureSensorConfig.Locations[i],-10} " +
                        $"[{TemperatureSensorConfig.SerialNumbers[i]}]");
                }
                System.Console.WriteLine("c) clear all assignments");
                System.Console.WriteLine("s) save & quit");
                System.Console.WriteLine("q) quit");
                System.Console.WriteLine();

                System.Console.WriteLine("assign serial number to location by id:");

                int n = -1;
                // End of input quits as q does.
                input = System.Console.ReadLine() ?? "q";
                try
                {
                    // Non-numeric input throws and is swallowed, leaving n at -1 so only the
                    // letter commands can match.
                    n = int.Parse(input!);
                }
                catch
                {
                }
                if (input!.Equals("c")) // c) clear all assignments
                {
                    for (int i = 0; i < TemperatureSensorConfig.Locations.Length; i++)
                    {
                        TemperatureSensorConfig.SerialNumbers[i] = "";
                        // Emptying the seen list as well lets the reader refill it with whatever
                        // sensors report next; the pause below gives it a second to do so.
                        _serialNumbers[i] = null!;
                    }
                    Thread.Sleep(sleepMSec);
                }
                else if (input!.Equals("s")) // s) save and exit program
                {
                    // Writes the whole configuration, assignments included, back to the file it
                    // was loaded from; setting input to q then ends the loop.
                    File.WriteAllText(jsonFilename, JsonConvert.SerializeObject(
                        TemperatureSensorConfig));
                    input = "q";
                }
                else if (n > 0 && n <= TemperatureSensorConfig.SerialNumbers.Length)
                {
                    // Entering 2 stores the starred serial at index 1 (Axis Rear by default); 0 or
                    // a number above the slot count changes nothing.
                    TemperatureSensorConfig.SerialNumbers[n - 1] =
                        _serialNumber ?? "";
                }
            }
        }

        /// <summary>
        /// Runs on the reader task for each telegram; it records a serial only if it is new and a
        /// null slot is free, so repeats and sensors beyond capacity are dropped.
        /// </summary>
        static void OnTemperatureSensorEvent(object? sender, TemperatureSensor owSensor)
        {
            if (Array.IndexOf(_serialNumbers, owSensor.SerialNumber) == -1)
            {
                for (int i = 0; i < _serialNumbers.Length; i++)
                {
                    if (_serialNumbers[i] == null)
                    {
                        // free position is found
                        _serialNumbers[i] = (string)owSensor.SerialNumber.Clone();
                        return;
                    }
                }
            }
        }
    }
}
