using System;
using System.Collections.Generic;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// All device classes for measuring temperatures have to implement this interface
    /// </summary>
    public interface ITemperatureController : IDisposable
    {
        /// <summary>
        /// Initializes the connection
        /// </summary>
        /// <param name="portName">port to use</param>
        void Init(string portName);

        /// <summary>
        /// Closes the current connection
        /// </summary>
        void Close();

        /// <summary>
        /// Gets a list of all locations where there is a temperature sensor
        /// </summary>
        /// <returns>A list of all locations where there are temperature sensors available</returns>
        IEnumerable<string> GetLocations();

        /// <summary>
        /// Gets the temperature of a specified location
        /// </summary>
        /// <param name="location">The location where the temperature is measured</param>
        /// <returns>The temperature of the specified location.</returns>
        double GetTemp(string location);

        /// <summary>
        /// Gets the temperatures of all sensors
        /// </summary>
        /// <returns>a list of temperatures connected to the RTDAS.</returns>
        IEnumerable<double> GetTemp();

    }

    /// <summary>
    /// Contains informaiton about the sensor
    /// </summary>
    public struct TempSensor
    {
        /// <summary>
        /// The location string is the key that GetTemp(string) accepts, as listed by GetLocations.
        /// </summary>
        public string Location;
        /// <summary>
        /// The serial number identifies the physical sensor, so a replaced probe at the same
        /// location can be told apart.
        /// </summary>
        public string SerialNumber;
        /// <summary>
        /// The temperature is a plain double with no unit or timestamp here, so it holds whatever
        /// the last reading stored.
        /// </summary>
        public double Temperature;
    }
}
