using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    //***********************************************************************
    //********************************************* TechnosoftMotorController
    //***********************************************************************
    /// <summary>
    /// A <see cref="IMotorController"/> implementation for a Technosoft controller.
    /// </summary>
    /// <seealso cref="System.IDisposable"/>
    /// <seealso cref="NLog.Logger"/>
    /// <seealso cref="System.IO.Ports.SerialPort"/>
    public sealed class TechnosoftMotorController : IMotorController, IDisposable
    {
        #region Fields

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Bit positions in the low status register bytes.
        /// </summary>
        private enum LowRegisterBits
        {
            HomeIsActive = 0,
            MotionIsComplete = 2,
            EventSet = 6,
            AxisON = 7,
            /// <summary>
            /// Shares bit 7 with AxisON but is read from the second low byte, not the first.
            /// </summary>
            HomeWarning = 7
        }

        /// <summary>
        /// Bit positions in the high status register bytes.
        /// </summary>
        private enum HighRegisterBits
        {
            EventTriggerred = 0,
            TargetReached = 1,
            Fault = 7,
            /// <summary>
            /// Values here repeat because the first group applies to the first high byte and the
            /// second group to the second byte.
            /// </summary>
            EndInitExecuted = 0,
            OverPositionTrigger1 = 1,
            OverPositionTrigger2 = 2,
            OverPositionTrigger3 = 3,
            OverPositionTrigger4 = 4,
            LSPTriggered = 6,
            LSNTriggered = 7
        }

        private const int _maximumBaudrate = 115200;
        private const int _minimumBaudrate = 9600;
        private const int _sizeOfLength = 1;
        private const int _sizeOfChecksum = 1;
        private const int _sizeOfAxisID = 2;
        private const int _sizeOfOpCode = 2;
        private const int _sizeOfOpCodeWide = 6;
        private const int _sizeOfIntegerL = 4;
        /// <summary>
        /// A message body holds at most the axis ID, a wide opcode and one 32-bit value: 2 + 6 + 4
        /// = 12 bytes, so the send and receive buffers are 14 bytes with the overhead.
        /// </summary>
        private const int _maximumMessageLength = _sizeOfAxisID + _sizeOfOpCodeWide + _sizeOfIntegerL;
        /// <summary>
        /// Overhead is the length byte plus the checksum byte, which the length field does not
        /// count.
        /// </summary>
        private const int _overheadSize = 2;

        private const int _lengthIndex = 0;
        private const int _idIndex = _lengthIndex + _sizeOfLength;
        private const int _opCodeIndex = _idIndex + _sizeOfAxisID;
        /// <summary>
        /// Layout is length at 0, axis ID at 1..2, opcode at 3..4 and data from 5 onward; a wide
        /// opcode runs past 5, so data offsets must follow it.
        /// </summary>
        private const int _dataIndex = _opCodeIndex + _sizeOfOpCode;

        private const byte _okMessage = 0x4F; /// Sent by the controller to confirm the reception of a message.

        private const byte _resyncMessage = 0x0D; /// Sent as 0x0D. Necessary to establish synchronization.

        private const byte _syncMessage = 0xFF; /// Sent as 0xFF. Necessary to estimate the baudrate.

        private readonly byte[] _messageToSend = new byte[_overheadSize + _maximumMessageLength]; /// Used to store messages to be sent
        private readonly byte[] _messageReceived = new byte[_overheadSize + _maximumMessageLength]; /// Used to store received messages

        private readonly byte[]
            _statusRegisterLow = new byte[_sizeOfAxisID]; /// Stores the flags of the last status response
        private readonly byte[] _statusRegisterHigh =
            new byte
                [_sizeOfAxisID]; /// Stores the event flags from the last status response. These aren't reset even if an exception is thrown

        private readonly AutoResetEvent
            _receivedOk = new AutoResetEvent(false); /// Signaled when an OK message was received 
        private readonly AutoResetEvent
            _receivedStatus = new AutoResetEvent(false); /// Signaled when a status message was received
        private readonly AutoResetEvent
            _receivedPosition = new AutoResetEvent(false); /// Signaled when a position message was received
        private readonly AutoResetEvent
            _receivedData = new AutoResetEvent(false); /// Signaled when data is present on the receiving channel
        private readonly AutoResetEvent
            _clearedBuffer = new AutoResetEvent(false); /// Signaled when the receive buffer was cleared

        private readonly ManualResetEvent _axisTurnedOn = new ManualResetEvent(false); /// Signaled when the axis is ON
        private readonly ManualResetEvent _axisTurnedOff = new ManualResetEvent(false); /// Signaled when the axis is OFF
        private readonly ManualResetEvent _moveDone = new ManualResetEvent(false); /// Signaled when a move finished
        private readonly ManualResetEvent _homeDone = new ManualResetEvent(false); /// Signaled when homing finished

        private SerialPort _serialPort; /// Serial port over which messages are sent/received

        private bool _isSynchronized; /// Synchronization flag 
        private IOException _receiverException; /// Used to signal a desynchronization to threads that are waiting for data
        private double _currentPosition;

        #endregion

        #region Properties

        /// <summary>
        /// The custom configuration for this motor controller.
        /// </summary>
        public TechnosoftConfig Config { get; set; } = new TechnosoftConfig();

        #endregion

        #region Methods

        /// <summary>
        /// Releases all resources used by the motor controller.
        /// </summary>
        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>
        /// Waits for a certain event to be signaled. If the event couldn't be signaled in time, it throws an exception.
        /// If desynchronization was detected, it throws that exception instead.
        /// </summary>
        /// <param name="eventHandle">The event on which to wait.</param>
        /// <param name="errorMessage">The error message to include in the thrown exception if the event timed out.</param>
        /// <exception cref="TimeoutException">Thrown when the event is not signaled in time.</exception>
        /// <exception cref="IOException">Thrown when the event is not signaled in time while the controller is desynchronized.</exception>
        private void WaitForEvent(EventWaitHandle eventHandle, string errorMessage)
        {
            // A timeout while desynchronized rethrows the receiver's IOException so callers see
            // the link failure rather than a plain timeout.
            if (!eventHandle.WaitOne(Config.CommunicationTimeout))
            {
                if (_isSynchronized)
                {
                    throw new TimeoutException(errorMessage);
                }
                // _receiverException is only assigned by Desync, so this relies on
                // desynchronization having gone through Desync.
                throw _receiverException;
            }
        }

        #region IMotorController Members

        /// <summary>
        /// Returns the current reference motor position.
        /// </summary>
        public double CurrentPosition
        {
            get
            {
                // The position arrives asynchronously; the receiver thread fills _currentPosition
                // before signalling _receivedPosition.
                Send("?APOS");
                WaitForEvent(_receivedPosition, "Couldn't receive the current motor position");
                return _currentPosition;
            }
        }

        /// <summary>
        /// Sends commands to get the status of the motor controller.
        /// </summary>
        /// <seealso cref="WaitForEvent"/>
        private void GetStatus()
        {
            _log.Info("Requesting controller status ...");

            // Both replies signal the same auto-reset event, so the requests must stay sequential:
            // each wait consumes exactly one reply.
            Send("?SRL");
            WaitForEvent(_receivedStatus, "Couldn't receive the low bytes of the status register");
            Send("?SRH");
            WaitForEvent(_receivedStatus, "Couldn't receive the high bytes of the status register");

            // A fault triggers recovery here, not on the receiver thread, since recovery sends
            // commands and waits for the acknowledgements that only the receiver thread reads.
            if (IsBitSet(_statusRegisterHigh[0], (int) HighRegisterBits.Fault))
                RecoverFromFault();
        }

        /// <summary>
        /// Prints the the state of the status register bits.
        /// </summary>
        public void PrintStatus()
        {
            Console.WriteLine("MOTOR CONTROLLER STATUS"
                              + $"\n{"    Axis is ON:",30} {IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.AxisON)}"
                              +
                              $"\n{"    Event set has occured:",30} {IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.EventSet)}"
                              +
                              $"\n{"    Event set has occured:",30} {IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.EventSet)}"
                              +
                              $"\n{"    Motion is completed:",30} {IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.MotionIsComplete)}"
                              +
                              $"\n{"    Homing/CALLS active:",30} {IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.HomeIsActive)}"
                              +
                              $"\n{"    Homing/CALLS warning:",30} {IsBitSet(_statusRegisterLow[1], (int) LowRegisterBits.HomeWarning)}"
                              +
                              $"\n{"    Fault:",30} {IsBitSet(_statusRegisterHigh[0], (int) HighRegisterBits.Fault)}"
                              +
                              $"\n{"    Target reached:",30} {IsBitSet(_statusRegisterHigh[0], (int) HighRegisterBits.TargetReached)}"
                              +
                              $"\n{"    Event/interrupt triggered:",30} {IsBitSet(_statusRegisterHigh[0], (int) HighRegisterBits.EventTriggerred)}"
                              +
                              $"\n{"    LSN triggered:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.LSNTriggered)}"
                              +
                              $"\n{"    LSP triggered:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.LSPTriggered)}"
                              +
                              $"\n{"    Over position trigger 4:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.OverPositionTrigger4)}"
                              +
                              $"\n{"    Over position trigger 3:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.OverPositionTrigger3)}"
                              +
                              $"\n{"    Over position trigger 2:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.OverPositionTrigger2)}"
                              +
                              $"\n{"    Over position trigger 1:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.OverPositionTrigger1)}"
                              +
                              $"\n{"    ENDINIT executed:",30} {IsBitSet(_statusRegisterHigh[1], (int) HighRegisterBits.EndInitExecuted)}");
        }

        /// <summary>
        /// Initializes the motor controller. Establishes serial port connection and makes the necessary settings.
        /// </summary>
        public void Init()
        {
            _log.Info("Initializing the motor controller ...");
            if (_serialPort == null)
            {
                // The link always starts at the minimum rate; SynchronizeBaudrates later raises it
                // to the configured rate.
                _serialPort = new SerialPort(Config.Port, _minimumBaudrate, Parity.None, 8, StopBits.Two)
                {
                    ReadTimeout = 2
                };
                _serialPort.Open();
                // The handler is attached before the receiver thread starts so no DataReceived
                // signal is lost for it.
                _serialPort.DataReceived += DataReceivedHandler;
                new Thread(Receiver).Start();
            }
            // Setup the expected axis ID.
            UInt16 axisIDShifted = (UInt16) (Config.AxisID << 4);
            _messageToSend[_idIndex + 0] = (byte) (axisIDShifted >> 8);
            _messageToSend[_idIndex + 1] = (byte) axisIDShifted;

            SynchronizeBaudrates(); // Make sure the communication works.
            // Reset synchronizes again and reads the status, so the AxisON check below sees fresh
            // register values.
            Reset();
            // For axis 1 this sends 1 * 16 + 1 = 17.
            Send("MASTERID", Config.AxisID * 16 + 1); // Sets which axis responds to request by master
            Send("SRL_MASK", 0xFF00); // Sets which bits have an effect on the axis or not. 1=no effect
            if (IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.AxisON)) EnableAxis(false);
            // Disable the axis if it was enabled as it shouldn't be by default
        }

        /// <summary>
        /// Shuts down the motor controller. Releases all serial port resources.
        /// </summary>
        public void Shutdown()
        {
            _log.Info("Shutting down the motor controller ...");
            // The cached status decides this; if Init never ran, the status bytes are all zero and
            // no axis command is sent.
            if (IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.AxisON))
                try
                {
                    EnableAxis(false); // Turn off the axis so we don't get messages on the line
                }
                catch (TimeoutException ex)
                {
                    _log.Warn(ex.Message);
                    // It doesn't matter if this fails at this point
                }

            if (_serialPort == null) return;
            // Closing the port ends the receiver loop, which polls IsOpen.
            if (_serialPort.IsOpen) _serialPort.Close();
            _serialPort.DataReceived -= DataReceivedHandler;
        }

        /// <summary>
        /// Resets the motor controller so that all settings have their default value. Synchronization should occur immediately after.
        /// </summary>
        public void Reset()
        {
            _log.Info("Resetting the motor controller");

            Send("RESET");
            // The controller needs this pause after reset before it answers the sync bytes.
            Thread.Sleep(Config.TimeForReset);

            SynchronizeBaudrates(); // Restore the serial port configuration to the default values
            GetStatus();
            // A reset drops the homing state, so moves are refused until Home runs again.
            _homeDone.Reset();
        }
        
        /// <summary>
        /// Configures the trigger of the motor based on the desired pitch.
        /// </summary>
        /// <param name="pitch">The pitch of the scanfield marker</param>
        public void ConfigureTrigger(double pitch)
        {
            double newPitch = ConvertToInternalUnits(pitch, TechnosoftConfig.UnitType.Position);
            SetDataAtAddress(Config.TriggerPeriodAddress, newPitch);
        }

        /// <summary>
        /// Command the controller to move to be supplied position.
        /// </summary>
        /// <param name="position">Desired position for the motor controller. Supplied in micrometers.</param>
        /// <param name="speed">Desired speed for the motor controller.</param>
        /// <param name="acceleration">Desired acceleration for the motor controller.</param>
        /// <exception cref="InvalidOperationException">Thrown when a move command is run before homing.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when the requested move is too fast for the motor controller hardware.</exception>
        public void Move(double position, double speed, double acceleration)
        {
            // WaitOne(0) only tests the manual-reset event without blocking.
            if (!_homeDone.WaitOne(0)) throw new InvalidOperationException("Movement not allowed! Axis isn't homed yet!");

            if (speed > Config.MaximumSpeed)
                throw new ArgumentOutOfRangeException($"Velocity {speed} m/s is too high!");

            // Cleared first so WaitUntilDone does not return on a completion left over from an
            // earlier move.
            _moveDone.Reset();
            EnableAxis(true);
            Send("CACC", acceleration);
            Send("CSPD", speed);
            Send("CPOS", position);
            Send("CPA");
            Send("MODE PP");
            // Ordering matters: targets and mode are set before UPD applies them to the motion.
            Send("TUM1");
            Send("UPD");
        }

        /// <summary>
        /// Resets the trigger of the motor.
        /// </summary>
        private void ResetTrigger()
        {
            _log.Info("Resetting the trigger ...");
            Send("SRB ISR", 0x8FFF);
        }

        /// <summary>
        /// Calculates the pitch up to which the trigger goes.
        /// </summary>
        /// <param name="pitch">Pitch specified by the user.</param>
        /// <returns>Pitch to which the trigger goes.</returns>
        public double GetRealPitch(double pitch)
        {
            return pitch;
        }

        /// <summary>
        /// Enables the trigger of the motor.
        /// </summary>
        /// <param name="enable">Parameter used to enable/disable the trigger.</param>
        private void EnableTrigger(bool enable)
        {
            if (enable)
            {
                _log.Info("Enable trigger ...");
                Send("SRB ICR", 0x10009FFF);
            }
            else
            {
                _log.Info("Disable trigger ...");
                Send("SRB ICR", 0x8FFF);
            }
        }

        /// <summary>
        /// Enables the axis of the motor.
        /// </summary>
        /// <param name="enable">Parameter used to enable/disable the motor axis.</param>
        private void EnableAxis(bool enable)
        {
            string opName = enable ? "AXISON" : "AXISOFF";
            bool isAxisOn = IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.AxisON);

            if (enable == isAxisOn)
            {
                _log.Warn($" Command {opName} was ignored. Axis is already in the requested state");
                return;
            }

            Send(opName);
            WaitForEvent(enable ? _axisTurnedOn : _axisTurnedOff, $"Command {opName} failed.");
        }

        /// <summary>
        /// Activates the axis of the motor. After activating, it homes the motor.
        /// </summary>
        /// <param name="velocity"> Velocity of homing.</param>
        public void Home(double velocity)
        {
            // The homed state lives only in _homeDone, which Reset clears and UpdateStatus sets
            // when the homing bit drops.
            if (_homeDone.WaitOne(0))
            {
                _log.Info("Axis is already homed");
                return; // No need to home again
            }

            if (velocity > Config.MaximumSpeed)
                throw new ArgumentOutOfRangeException($"Homing velocity {velocity} m/s is too high!");

            // The trigger stays disabled while homing and is re-enabled in WaitUntilDone once
            // homing completes.
            EnableTrigger(false);
            EnableAxis(true);
            Send("CACC", Config.HomingAcceleration);
            Send("CDEC", Config.HomingAcceleration);
            Send("CSPD", velocity);
            Send("HOMESPD", Config.HomingSpeed);
            Send("HOMEPOS", Config.HomePosition);
            Send("HOMECRT", Config.CurrentThreshold);
            Send("HOMETIME", Config.CurrentThresholdTime);
            Send("HOMING 17");
        }
        
        /// <summary>
        /// Waits for motion or homing to finish. If motion or homing didn't finish in time, an exception is thrown.
        /// </summary>
        /// <param name="timeout">The timeout until the waiting is stopped.</param>
        /// <exception cref="Exception">Thrown when an error occured while homing or moving the axis.</exception>
        /// <exception cref="TimeoutException">Thrown when waiting timeout has elapsed.</exception>
        public void WaitUntilDone(int timeout)
        {
            // The branch taken depends on whether homing completed, not on which command was last
            // issued.
            if (!_homeDone.WaitOne(0))
            {
                _log.Info("Waiting for homing to complete ...");
                // Waiting on _axisTurnedOff as well ends the wait early if the controller drops
                // the axis during homing.
                int status = WaitHandle.WaitAny(new[] { _homeDone, _axisTurnedOff }, timeout);

                switch (status)
                {
                    case 0: // Home finished
                        _log.Info("Homing has finished");
                        // After homing the trigger is reset and the axis turned off before the
                        // trigger is enabled, then the controller gets TimeForReset to settle.
                        ResetTrigger();
                        EnableAxis(false);
                        EnableTrigger(true);
                        _moveDone.Reset();
                        Thread.Sleep(Config.TimeForReset);
                        break;
                    case 1: // The motor was disabled(probably due to a fault). No reason to keep waiting
                        _log.Error("An error occurred while homing the axis");
                        throw new Exception("An error occurred while homing the axis");
                    case WaitHandle
                        .WaitTimeout: // Homing did not finish in time
                        Abort(); // abort homing
                        throw new TimeoutException(
                            $"Homing did not finish within the expected timeout period of {timeout}ms");
                }
            }
            else
            {
                _log.Info("Waiting for motion to complete ...");
                int status = WaitHandle.WaitAny(new[] { _moveDone, _axisTurnedOff }, timeout);

                switch (status)
                {
                    case 0: // Move finished
                        _log.Info("Motion has finished");
                        EnableAxis(false);
                        break;
                    case 1: // The motor was disabled(probably due to a fault). No reason to keep waiting
                        _log.Error("An error occurred while moving the axis");
                        throw new Exception("An error occurred while moving the axis");
                    case WaitHandle
                        .WaitTimeout: // Motion did not finish in time
                        Abort();
                        throw new TimeoutException(
                            $"Motion did not finish within the expected timeout period of {timeout}ms");
                }
            }
        }


        /// <summary>
        /// Used to abort a move or home. Will stop the controller internal command generator at the current speed.
        /// </summary>
        public void Abort()
        {
            Send("STOP");
        }

        #endregion

        #region Communication

        /// <summary>
        /// Increases the baudrate. Used during synchronization when the receiver is desynchronized.
        /// </summary>
        /// <exception cref="InvalidOperationException">Once maximum baudrate is reached, it asumes the connection failed.</exception>
        private void IncreaseBaudrate()
        {
            int currentSetting = _serialPort.BaudRate;

            // The loop body always returns, so this acts as a single check: 9600 -> 19200 -> 38400
            // -> 57600 -> 115200, then the exception.
            while (currentSetting < _maximumBaudrate)
                if (currentSetting == 38400) // Handle different increment rates for settings
                {
                    _serialPort.BaudRate = 57600;
                    return;
                }
                else
                {
                    _serialPort.BaudRate *= 2;
                    return;
                }

            // If currentSetting is bigger than _maximumBaudrate, throw the exception.
            throw new InvalidOperationException($"Baudrate cannot be increased beyond {_maximumBaudrate}.");
        }

        /// <summary>
        /// Will spend a small amount of time to estimate the baudrate. Used to synchronize the communication.
        /// </summary>
        /// <exception cref="IOException">When synchronization fails. Typically a USB read/write error.</exception>
        private void SynchronizeBaudrates()
        {
            _isSynchronized = false;
            // Every synchronization starts from the minimum rate, since after a reset the
            // controller is back at its default.
            _serialPort.BaudRate = _minimumBaudrate;
            int attempt = 0;

            // Synchronize to the new baudrate
            while (!_isSynchronized)
            {
                attempt++;
                // Every 15 sync bytes without a reply the rate goes up one step; after the 115200
                // step fails the whole attempt fails.
                if (attempt % 15 == 0) // After 15 attempts without success
                    try
                    {
                        IncreaseBaudrate();
                    }
                    catch (InvalidOperationException)
                    {
                        // Max baudrate reached without success. Something is very wrong
                        _log.Error("Could not synchronize with the motor controller");
                        throw new IOException("Could not synchronize with the motor controller.");
                    }

                // The receiver thread sets _isSynchronized when it sees the resync byte echoed,
                // which ends this loop.
                SendByte(_syncMessage);
                Thread.Sleep(10); // Wait a bit for any potential responses from the controller
            }

            // The wait is one communication timeout, the same time the receiver sleeps before
            // clearing its buffer.
            Thread.Sleep(Config.CommunicationTimeout); // Make sure the communication is also synchronized, not just the baudrate
            WaitForEvent(_clearedBuffer, "Couldn't delete the received messages in time");
            // Switching rates has to happen after synchronization, because SCIBR is itself sent as
            // a normal acknowledged message.
            SetBaudRate(Config.Baudrate);
        }
        /// <summary>
        /// Sets the baudrate.
        /// </summary>
        /// <param name="baudrate">Argument used to set the baudrate.</param>
        /// <exception cref="ArgumentException">Thrown when requested baudrate cannot be matched to an accepted value.</exception>
        public void SetBaudRate(TechnosoftConfig.BaudRate baudrate)
        {
            switch (baudrate)
            {
                case TechnosoftConfig.BaudRate._19200:
                    Send("SCIBR", 1);
                    // The local port changes only after the controller has confirmed SCIBR at the
                    // old rate.
                    _serialPort.BaudRate = 19200;
                    break;
                case TechnosoftConfig.BaudRate._38400:
                    Send("SCIBR", 2);
                    _serialPort.BaudRate = 38400;
                    break;
                case TechnosoftConfig.BaudRate._57600:
                    Send("SCIBR", 3);
                    _serialPort.BaudRate = 57600;
                    break;
                case TechnosoftConfig.BaudRate._115200:
                    Send("SCIBR", 4);
                    _serialPort.BaudRate = _maximumBaudrate;
                    break;
                case TechnosoftConfig.BaudRate._9600: //No change needed, this is the default.
                    break;
                default:
                    throw new ArgumentException($"Unknown baud rate {Config.Baudrate}");
            }
        }
        /// <summary>
        /// Used to recover the motor controller from a fault.
        /// </summary>
        private void RecoverFromFault()
        {
            Send("MODE PP");
            Send("UPD");
            EnableAxis(true);
        }
        /// <summary>
        /// Converts to internal units for the motor based on value and unit type specified.
        /// </summary>
        /// <param name="value">Value for which to check the range.</param>
        /// <param name="unitType">Unit type.</param>
        /// <returns>Value converted to internal units.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the velocity is too high to be handled by the motor controller.</exception>
        private double ConvertToInternalUnits(double value, TechnosoftConfig.UnitType unitType)
        {
            // Speeds above 0.22 are rejected before conversion, independent of
            // Config.MaximumSpeed.
            if (unitType == TechnosoftConfig.UnitType.Speed && value > 0.22)
                throw new ArgumentOutOfRangeException($"Velocity {value} m/s is too high!");

            double internalValue;
            switch (unitType)
            {
                case TechnosoftConfig.UnitType.None: // No conversion needed here
                    internalValue = value;
                    break;
                case TechnosoftConfig.UnitType.Position:
                    // Get the position in microns and  transform it into encoder units
                    value *= 1.0e-6;
                    internalValue = value * Config.EncoderInterpolationLevel / Config.EncoderResolution;
                    break;
                case TechnosoftConfig.UnitType.Speed:
                    // Transform the speed into encoder units
                    internalValue = value * Config.SlowLoopSamplingPeriod * Config.EncoderInterpolationLevel /
                                       Config.EncoderResolution;
                    break;
                case TechnosoftConfig.UnitType.Acceleration:
                    // Get the acceleration, given in um/us2 (as the Aerotech ramp takes it), in m/sec2 and transform it into encoder units
                    value *= 1.0e+6;
                    internalValue = value * Math.Pow(Config.SlowLoopSamplingPeriod, 2) *
                                       Config.EncoderInterpolationLevel / Config.EncoderResolution;
                    break;
                case TechnosoftConfig.UnitType.Current:
                    // 65520 spans twice the peak current, so a value equal to Ipeak maps to 32760.
                    internalValue = value * 65520 / (2 * Config.Ipeak);
                    break;
                case TechnosoftConfig.UnitType.Time:
                    // Get the time in microseconds, and transform it into slow loop cycles
                    value *= 1.0e-6;
                    internalValue = value / Config.SlowLoopSamplingPeriod;
                    break;
                default:
                    throw new ArgumentException($"Unknown unit type {unitType}!");
            }

            return internalValue;
        }
    

        /// <summary>
        /// Adds up to 4 bytes of data into the message buffer.
        /// </summary>
        /// <param name="dataBytes">A sequence of up to 4 bytes which will be added to the end of the message</param>
        /// <param name="offset"> Position in the buffer where to start</param>
        /// <param name="isShort"> Indicates whether the operation registers hold a single integer or two halves</param>
        private void AddData(int dataBytes, int offset = 0, bool isShort = false)
        {
            // Bytes are taken from the high end: a short write sends only the top 16 bits, so the
            // caller must place the value there.
            for (int i = 0; i < (!isShort ? 4 : 2); i++)
            {
                // Each data byte adds one to the length field, so the length tracks what has been
                // appended.
                _messageToSend[_lengthIndex]++;
                _messageToSend[_dataIndex + i + offset] = (byte) (dataBytes >> ((3 - i) * 8));
            }
        }

        /// <summary>
        /// Appends a 16-bit operation code to the message.
        /// </summary>
        /// <param name="opCode">Operation code to append.</param>
        private void AddOpCode(UInt16 opCode)
        {
            _messageToSend[_lengthIndex] += _sizeOfOpCode;
            _messageToSend[_opCodeIndex + 0] = (byte) (opCode >> 8);
            _messageToSend[_opCodeIndex + 1] = (byte) opCode;
        }
        /// <summary>
        /// Appends a 48-bit operation code to the message.
        /// </summary>
        /// <param name="op">Operation which contains the 48-bit operation code to append.</param>
        private void AddOpCode(TechnosoftConfig.Operation op)
        {
            // An OpCodeWide of zero selects the 16-bit form.
            if (op.OpCodeWide == 0)
            {
                AddOpCode(op.OpCode);
                return;
            }
            _messageToSend[_lengthIndex] += _sizeOfOpCodeWide;
            _messageToSend[_opCodeIndex + 0] = (byte) ((op.OpCodeWide >> 40) & 0xFF);
            _messageToSend[_opCodeIndex + 1] = (byte) ((op.OpCodeWide >> 32) & 0xFF);
            _messageToSend[_opCodeIndex + 2] = (byte) ((op.OpCodeWide >> 24) & 0xFF);
            _messageToSend[_opCodeIndex + 3] = (byte) ((op.OpCodeWide >> 16) & 0xFF);
            _messageToSend[_opCodeIndex + 4] = (byte) ((op.OpCodeWide >> 8) & 0xFF);
            _messageToSend[_opCodeIndex + 5] = (byte) (op.OpCodeWide & 0xFF);
        }
        /// <summary>
        /// Computes the checksum of a series of bytes. Depending on length, they will be added to a byte without overflow being signaled.
        /// </summary>
        /// <param name="data"> Data for which to check the checksum</param>
        /// <param name="startIndex">Index at which to start computing the checksum.</param>
        /// <param name="endIndex">End index at which to stop computing the checksum.</param>
        /// <returns>The computed checksum.</returns>
        private static byte CalculateChecksum(byte[] data, int startIndex, int endIndex)
        {
            byte checksum = 0x00;
            // Byte addition wraps, so the checksum is the sum modulo 256 of the length, ID, opcode
            // and data bytes.
            for (int i = startIndex; i < endIndex; i++) checksum += data[i];

            return checksum;
        }
        /// <summary>
        /// Appends the checksum to the message.
        /// </summary>
        private void AppendChecksum()
        {
            int length = _messageToSend[_lengthIndex];
            // The length counts ID, opcode and data, so the checksum sits at 1 + length.
            int checksumIndex = _idIndex + length;
            _messageToSend[checksumIndex] = CalculateChecksum(_messageToSend, 0, checksumIndex);
        }
        
        
        /// <summary>
        /// Checks if checksum is correct.
        /// </summary>
        /// <returns>True if the checksum checking was successful, false if it was not.</returns>
        private bool CheckSumIsCorrect()
        {
            int length = _messageReceived[_lengthIndex];
            int checksumIndex = _idIndex + length;
            // Uses the same layout as sending, so the length byte must already be stored at index
            // 0.
            return _messageReceived[checksumIndex] == CalculateChecksum(_messageReceived, 0, checksumIndex);
        }

        /// <summary>
        /// Place the header of a new message in the send message register.
        /// </summary>
        private void StartMessage()
        {
            // A new message counts the 2 ID bytes; the ID itself persists in the buffer from Init.
            _messageToSend[_lengthIndex] = _sizeOfAxisID;
        }

        /// <summary>
        /// Builds the message to be sent.
        /// </summary>
        /// <param name="operationName">Operation name to be added to the message.</param>
        /// <param name="parameter">Parameter necessary for the operation considered.</param>
        /// <exception cref="ArgumentException">Thrown when the operation name wasn't recognized or when one of the parameters is wrong.</exception>
        private void BuildMessage(string operationName, double? parameter = default)
        {
            // An unknown name throws KeyNotFoundException from the dictionary lookup.
            TechnosoftConfig.Operation op = TechnosoftConfig.operationDictionary[operationName];
            if (op.DataType != TechnosoftConfig.DataType.None && parameter == null)
                throw new ArgumentException($"Missing parameters for operation {operationName}!");

            StartMessage();
            AddOpCode(op);
            if (parameter != null)
            {
                parameter = ConvertToInternalUnits((double) parameter, op.UnitType);
                int data;
                switch (op.DataType)
                {
                    case TechnosoftConfig.DataType.None:
                        throw new ArgumentException($"Operation {operationName} doesn't accept parameters!");
                    case TechnosoftConfig.DataType.IntegerU:
                    case TechnosoftConfig.DataType.IntegerL:
                        data = (int) Math.Round((double) parameter); // 32 bit
                        // The two 16-bit halves are swapped, so 0x00010002 becomes 0x00020001 and
                        // the low word goes first.
                        data = (data << 16) | (int) ((uint) data >> 16); // Used if the register holds only the 16 high bits
                        break;
                    case TechnosoftConfig.DataType.Decimal:
                        int fixedPoint = (int) Math.Round((double) parameter * 65536);
                        // the parameter is multiplied with 2^16 to obtain it in fixed-point notation (the decimal point is "fixed" before the last 16 bits)
                        // finally, the decimal part is moved to the first 16 bits, and the integer part to the last 16 bits, as in the swap above
                        data = fixedPoint << 16 | (int) ((uint) fixedPoint >> 16);
                        break;
                    default:
                        throw new ArgumentException($"Unknown parameter type {op.DataType}");
                }

                // IntegerU sends only the top 16 bits, which after the swap hold the low word of
                // the value. The data follows the opcode, which a wide opcode makes 4 bytes longer.
                AddData(data, op.OpCodeWide == 0 ? 0 : _sizeOfOpCodeWide - _sizeOfOpCode, op.DataType == TechnosoftConfig.DataType.IntegerU);
            }

            AppendChecksum();
        }
        
        /// <summary>
        /// Sends a single byte byte over serial port. Used for building synchronization message.
        /// </summary>
        /// <param name="value">Byte value.</param>
        private void SendByte(byte value)
        {
            // Reuses the send buffer's first byte and restores it, so a message being built is
            // left intact.
            byte backup = _messageToSend[_lengthIndex];
            _messageToSend[_lengthIndex] = value;
            _serialPort.Write(_messageToSend, 0, 1);
            _messageToSend[_lengthIndex] = backup;
        }

        /// <summary>
        /// Sends the message that was created by the build procedure.
        /// </summary>
        /// <exception cref="TimeoutException">Thrown when response was not received in time.</exception>
        /// <exception cref="IOException">Thrown when sending the message failed.</exception>
        private void SendCurrentMessage()
        {
            if (!_isSynchronized)
                if (!Resync()) // If the resync request did not succeed
                    throw _receiverException;

            // Writes the length byte, the counted bytes and the checksum.
            _serialPort.Write(_messageToSend, 0, _messageToSend[_lengthIndex] + _overheadSize);
            WaitForEvent(_receivedOk,
                $"Didn't receive confirmation for message {BitConverter.ToString(_messageToSend, 0, _messageToSend[_lengthIndex] + _overheadSize)}");
        }

        /// <summary>
        /// Sends one of the predefined commands.
        /// </summary>
        /// <param name="operationName">The name of the command to execute.</param>
        /// <param name="parameter">Needed for parameterized operations. <para> Mandatory!</para></param>
        /// <exception cref="TimeoutException">Can be thrown when SendCurrentMessage fails.</exception>
        /// <exception cref="IOException">Can be thrown when SendCurrentMessage fails.</exception>
        /// <exception cref="ArgumentException">Can be thrown when BuildMessage fails.</exception>
        private void Send(string operationName, double? parameter = default)
        {
            BuildMessage(operationName, parameter);
            SendCurrentMessage();
        }

        /// <summary>
        /// Sets data in a given memory register.
        /// </summary>
        /// <param name="address">Memory address.</param>
        /// <param name="data">Data used to set the memory register.</param>
        private void SetDataAtAddress(int address, double data)
        {
            StartMessage();
            AddOpCode(0x9005); // RAM write
            // After the shift, a short write puts the 16-bit address in the first two data bytes.
            AddData(address << 16, 0, true); //16 bit address, 1 data register, no hold
            int newData = (int) Math.Round(data);
            // The value follows the address at data offset 2 with the same half-word swap as
            // BuildMessage.
            AddData(newData << 16 | newData >> 16, 2);
            AppendChecksum();
            SendCurrentMessage();
        }

        /// <summary>
        /// Checks if the communication was lost and requests a resync if needed.
        /// </summary>
        /// <returns>True if the connection was restored, false if it could not be.</returns>
        private bool Resync()
        {
            int attempt = 0;

            // Resync with the remote
            while (!_isSynchronized)
            {
                // _isSynchronized is set by the receiver thread when the controller echoes the
                // byte, so each byte gets a moment for the reply as in SynchronizeBaudrates.
                SendByte(_resyncMessage);
                Thread.Sleep(10);
                attempt++;
                if (attempt <= 15) continue;

                _log.Error("Could not resync with the controller");
                return false;
            }

            // The receiver drops what it holds one communication timeout after the echo; a message
            // sent before then would lose its confirmation.
            Thread.Sleep(Config.CommunicationTimeout);
            WaitForEvent(_clearedBuffer, "Couldn't delete the received messages in time");
            return true;
        }

        /// <summary>
        /// Checks if a bit is set at the given position.
        /// </summary>
        /// <param name="b">Source byte.</param>,
        /// <param name="position">Position of the bit to be checked.</param>,
        /// <returns>True if the bit is set, false otherwise.</returns>
        private static bool IsBitSet(byte b, int position)
        {
            return (b & (1 << position)) != 0;
        }

        /// <summary>
        /// Updates the local status registers with the values received from the remote.
        /// </summary>
        private void UpdateStatus()
        {
            // Index 7 is the first data byte after a wide opcode: 5 + 2.
            int statusStart = 7;
            // This is an XOR of the cached and received low byte, leaving only the bits that
            // changed.
            byte changedBits = (byte) (_statusRegisterLow[0] &
                                            (~_messageReceived[statusStart]) |
                                            (~_statusRegisterLow[0] &
                                             _messageReceived[statusStart]));

            // Events follow transitions only; a repeated report with the same bit leaves them
            // untouched.
            if (IsBitSet(changedBits, (int) LowRegisterBits.AxisON)
                && IsBitSet(_messageReceived[statusStart], (int) LowRegisterBits.AxisON))
            {
                _axisTurnedOn.Set();
                _axisTurnedOff.Reset();
            }
            else if (IsBitSet(changedBits, (int) LowRegisterBits.AxisON)
                     && !IsBitSet(_messageReceived[statusStart], (int) LowRegisterBits.AxisON))
            {
                _axisTurnedOff.Set();
                _axisTurnedOn.Reset();
            }

            if (IsBitSet(changedBits, (int) LowRegisterBits.MotionIsComplete)
                && IsBitSet(_messageReceived[statusStart],
                    (int) LowRegisterBits.MotionIsComplete))
                _moveDone.Set(); // Set the event when the axis finished movement

            else if (IsBitSet(changedBits, (int) LowRegisterBits.MotionIsComplete)
                     && !IsBitSet(_messageReceived[statusStart],
                         (int) LowRegisterBits.MotionIsComplete))
                _moveDone.Reset(); // Reset the event when the axis started moving


            // Homing active resets _homeDone; its falling edge marks homing as done.
            if (IsBitSet(changedBits, (int) LowRegisterBits.HomeIsActive)
                && IsBitSet(_messageReceived[statusStart],
                    (int) LowRegisterBits.HomeIsActive))
                _homeDone.Reset();

            else if (IsBitSet(changedBits, (int) LowRegisterBits.HomeIsActive)
                     && !IsBitSet(_messageReceived[statusStart],
                         (int) LowRegisterBits.HomeIsActive))
                _homeDone.Set();

            _statusRegisterLow[0] = _messageReceived[statusStart]; // Update the cached status low byte
            _statusRegisterLow[1] =
                _messageReceived[statusStart + 1]; // Update the cached status high byte
            _statusRegisterHigh[0] = _messageReceived[statusStart + 2]; // Update the cached event low byte
            _statusRegisterHigh[1] = _messageReceived[statusStart + 3]; // Update the cached event high byte
        }
        /// <summary>
        /// Receives the status of the motor controller after a status request. Also checks if a fault occurred and recovers the controller.
        /// </summary>
        private void ReceiveStatus()
        {
            // Byte 8 is the second half of the echoed request code, telling low and high register
            // replies apart.
            if (_messageReceived[8] == 14) // Low bytes of the status register
            {
                _statusRegisterLow[0] = _messageReceived[9];
                _statusRegisterLow[1] = _messageReceived[10];

                if (IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.AxisON))
                {
                    _axisTurnedOn.Set();
                    _axisTurnedOff.Reset();
                }
                else
                {
                    _axisTurnedOff.Set();
                    _axisTurnedOn.Reset();
                }

                if (IsBitSet(_statusRegisterLow[0], (int) LowRegisterBits.MotionIsComplete))
                    _moveDone.Set();
                else
                    _moveDone.Reset();
            }
            else if (_messageReceived[8] == 15) // High bytes of the status register
            {
                _statusRegisterHigh[0] = _messageReceived[9];
                _statusRegisterHigh[1] = _messageReceived[10];
            }

            _receivedStatus.Set();
        }
        /// <summary>
        /// Processes the received response and updates the local status register.
        /// </summary>
        private void ProcessMessage()
        {
            int opCode = _messageReceived[_opCodeIndex + 0]<< 8 | _messageReceived[_opCodeIndex + 1] ;
            switch (opCode)
            {
                case 0xB404: // Status register response
                    ReceiveStatus();
                    break;
                case 0xB405: // APOS
                    // The controller sends the low word first, so the words are reordered here:
                    // bytes 11..12 become the high half.
                    int position = _messageReceived[11] << 24 | _messageReceived[12] << 16 |
                                   _messageReceived[9] << 8 | _messageReceived[10];
                    // The inverse of the position conversion, giving micrometres.
                    _currentPosition = position * Config.EncoderResolution / Config.EncoderInterpolationLevel * 1.0e6;
                    _receivedPosition.Set();
                    break;
                case 0xD5FF: // Unsolicited status update
                    UpdateStatus();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Checks if the length of the message is valid.
        /// </summary>
        /// <param name="messageLength"> Length of message.</param>
        /// <returns> True if the length is valid, false otherwise.</returns>
        private static bool IsLengthValid(byte messageLength)
        {
            // Zero and lengths over 12 cannot be valid frames and force a resync.
            return (messageLength != 0 && messageLength <= _maximumMessageLength);
        }
        /// <summary>
        /// Desynchronizes the serial port.
        /// </summary>
        /// <param name="errorMessage">Error reason</param>
        private void Desync(string errorMessage)
        {
            _isSynchronized = false;
            // Pending bytes are dropped because the frame boundary is lost.
            _serialPort.DiscardInBuffer();
            _receiverException = new IOException(errorMessage);
        }
        /// <summary>
        /// Reads messages received by the controller. Depending on synchronization status and message integrity, takes binary digits as received and gives message received accordingly.
        /// </summary>
        private void ReadMessages()
        {
            byte messageLength = (byte) _serialPort.ReadByte();
            if (!_isSynchronized)
            {
                // While desynchronized, every byte except the resync byte is discarded.
                if (messageLength == _resyncMessage) // Requested resync
                {
                    _isSynchronized = true;
                    // Waiting one communication timeout lets the rest of any frame arrive before
                    // the buffer is dropped.
                    Thread.Sleep(Config.CommunicationTimeout); // Ensure all bytes from the last message were received
                    _serialPort.DiscardInBuffer(); // Discard any partially received messages
                    _clearedBuffer.Set();
                }

                return;
            }

            // we're synchronized

            if (messageLength == _okMessage) // OK response
            {
                _receivedOk.Set();
                return;
            }

            if (!IsLengthValid(messageLength))
            {
                _log.Error($"Received invalid value 0x{messageLength:X2} as first byte of a message");
                Desync($"Received invalid value 0x{messageLength:X2} as first byte of a message");
                return;
            }
            _messageReceived[_lengthIndex] = messageLength;
            int remainingBytes = _messageReceived[_lengthIndex] +
                                 _sizeOfChecksum; // The remaining bytes including the checksum
            
            // Each DataReceived signal triggers a recount; no new data within the timeout
            // desynchronizes the link.
            while (_serialPort.BytesToRead < remainingBytes) // Make sure we read all required bytes
                if (!_receivedData.WaitOne(Config.CommunicationTimeout))
                {
                    _log.Error("Didn't receive full message in time");
                    Desync("Didn't receive full message in time");
                    return;
                }

            // Reads from index 1 on, leaving the length byte already stored at index 0.
            _serialPort.Read(_messageReceived, 1, remainingBytes);
            if (!CheckSumIsCorrect())
            {
                _log.Error(
                    $"Received message {BitConverter.ToString(_messageReceived, 0, _messageReceived[_lengthIndex] + 1 + _overheadSize - 1)} has incorrect checksum!");
                Desync(
                    $"Received message {BitConverter.ToString(_messageReceived, 0, _messageReceived[_lengthIndex] + 1 + _overheadSize - 1)} has incorrect checksum!");
                return;
            }

            ProcessMessage();
        }
        /// <summary>
        /// Used to receive data from associated serial port.
        /// </summary>
        private void Receiver()
        {
            while (_serialPort.IsOpen)
            {
                // Woken by DataReceived or after 10 ms, as on Linux DataReceived stays silent for
                // as many bytes as DiscardInBuffer dropped; complete frames are drained in a loop
                // because one event may cover several messages.
                _receivedData.WaitOne(10);
                while (_serialPort.IsOpen && _serialPort.BytesToRead > 0) ReadMessages();
            }
        }
        /// <summary>
        /// Handles data being received according to serial port DataReceived event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The sender data.</param>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            _receivedData.Set();
        }
        #endregion

        #endregion
    }
}
