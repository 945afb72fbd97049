using System;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// All motor controller classes have to implement this interface
    /// </summary>
    internal interface IMotorController : IDisposable
    {

        /// <summary>
        /// The current position
        /// </summary>
        double CurrentPosition { get; }

        /// <summary>
        /// Initialize the motor
        /// </summary>
        void Init();

        /// <summary>
        /// Shut down the motor and de-initialize it
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Reset the motor
        /// </summary>
        void Reset();

        /// <summary>
        /// Function for initialization + homing sequence
        /// </summary>
        /// <param name="velocity">velocity to use during homing</param>
        void Home(double velocity);

        /// <summary>
        /// Convert the scanner Pitch into a motor pitch
        /// </summary>
        /// <param name="pitch">The scanner pitch used</param>
        /// <returns>The motor pitch that has to be set to match the highest possible resolution</returns>
        double GetRealPitch(double pitch);

        /// <summary>
        /// Configure TTL trigger output ports
        /// </summary>
        /// <param name="pitch">Trigger pitch in mm</param>
        void ConfigureTrigger(double pitch);

        /// <summary>
        /// Moves the motor to a desired position using a specified velocity and acceleration
        /// </summary>
        /// <param name="position">Desired position under a certain tolerance range</param>
        /// <param name="velocity">Motor velocity to reach the desired position</param>
        /// <param name="acceleration">Motor acceleration to reach the desired position</param>
        void Move(double position, double velocity, double acceleration);

        /// <summary>
        /// Waits until the motor movement is done
        /// </summary>
        /// <param name="timeout">Max motor moving time in ms</param>
        void WaitUntilDone(int timeout);

        /// <summary>
        /// Stops the movement of the motor immediately
        /// </summary>
        void Abort();

    }
}
