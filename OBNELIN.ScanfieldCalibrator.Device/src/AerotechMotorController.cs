/*
 * Drives a motion controller over TCP with a line protocol: each command is a newline-terminated
 * line, and each reply starts with an acknowledgement character. Init connects, configures the
 * controller and starts a dedicated motion thread. Home and Move only queue one request; that
 * thread picks it up, sends it and marks it done. WaitUntilDone blocks on that completion,
 * rethrows any error the thread stored and checks measured against commanded position. One
 * recursive lock serializes every socket exchange, a second guards the queued request, the stored
 * error and the commanded position, and Shutdown cancels the thread before disabling the axis and
 * closing the socket.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public sealed class AerotechMotorController : IMotorController, IDisposable
{
    /// <summary>
    /// One queued request, written by EnqueueMotion. The motion thread copies it field by field
    /// while holding the device write lock, so it works on its own copies after releasing the lock.
    /// </summary>
    private class MotionParameterSet
    {
        public bool ShouldHome;
        public double Position;
        public double Velocity;
        public double Acceleration;
    }

    #region Motion Execution

    /// <summary>
    /// Shared send and receive buffer for SendCommand, used only under the controller write lock. A
    /// command plus its trailing newline has to fit in its 100 bytes, and one reply is read into it
    /// at most 100 bytes at a time. Abort sizes its separate reply buffer from it.
    /// </summary>
    private readonly byte[] _buffer = new byte[100];
    /// <summary>
    /// Replaced on every Init. Its token stops the motion loop, and its wait handle is the second
    /// handle that loop waits on.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Serializes every request-and-reply exchange on the socket and the shared buffer. Recursion
    /// lets ConfigureTrigger and the move branch hold it across several SendCommand calls, each of
    /// which takes it again.
    /// </summary>
    private readonly ReaderWriterLockSlim _controllerLock = new(LockRecursionPolicy.SupportsRecursion);
    /// <summary>
    /// Guards the queued request, the stored error and the commanded position. Recursion is needed
    /// because EnqueueMotion reads IsBusy, and WaitUntilDone reads CurrentPosition, while already
    /// holding the write lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _deviceLock = new(LockRecursionPolicy.SupportsRecursion);
    /// <summary>
    /// Auto-reset, so each Set releases one wait of the motion thread, which then reads the queued
    /// request.
    /// </summary>
    private readonly AutoResetEvent _startMotion = new(false);

    /// <summary>
    /// Manual-reset, so every waiter sees completion until the next request or the wait that
    /// reports it resets it.
    /// </summary>
    private readonly ManualResetEvent _motionDone = new(false);
    /// <summary>
    /// Null before Init and after Shutdown. SendCommand dereferences it, so a command sent outside
    /// that window fails with a NullReferenceException.
    /// </summary>
    private TcpClient? _client;
    /// <summary>
    /// Non-null exactly while a request is queued or running. IsBusy reports this, and the motion
    /// thread's finally clears it.
    /// </summary>
    private MotionParameterSet? _motionParameter;
    /// <summary>
    /// Last error from the motion thread, thrown by WaitUntilDone. It is cleared when the thread
    /// starts and each time it takes a new request.
    /// </summary>
    private Exception? _exception;
    private Thread? _motionThread;
    /// <summary>
    /// Commanded target, not measured feedback. Init and homing set it to 0, and a move sets it
    /// once the controller has answered the MOVEABS.
    /// </summary>
    private double _currentPosition;

    /// <summary>
    /// IsBusy - Returns true if the MotorController is currently busy, or false of the MotorController is idel.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            using (new DeviceReadLock(this))
            {
                var result = _motionParameter != null;
                _logger.Debug("IsBusy={0}", result);
                return result;
            }
        }
    }

    /// <summary>
    /// CurrentPosition - Returns the current position of the stage.
    /// </summary>
    /// <returns>Current Stage Position</returns>
    public double CurrentPosition
    {
        // Both accessors take the device lock, so the motion thread's update and WaitUntilDone's
        // comparison never overlap.
        get { using (new DeviceReadLock(this)) return _currentPosition; }
        private set { using (new DeviceWriteLock(this)) _currentPosition = value; }
    }

    #endregion

    #region Static Configurations

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Indices passed to the controller's SETPARM and GETPARM commands. In this class only
    /// HomeSpeed, FaultAckMoveOutOfLimit and CountsPerUnit are sent; gaps in the numbering are kept
    /// as they stand.
    /// </summary>
    private enum Parameter
    {
        ReverseMotionDirection = 1,
        CountsPerUnit = 2,
        ServoRate = 3,
        ServoSetup = 4,
        GainKpos = 5,
        GainKi = 6,
        GainKp = 7,
        GainVff = 8,
        GainAff = 9,
        GainKv = 10,
        GainKpi = 11,
        ServoFilter0CoeffN0 = 12,
        ServoFilter0CoeffN1 = 13,
        ServoFilter0CoeffN2 = 14,
        ServoFilter0CoeffD1 = 15,
        ServoFilter0CoeffD2 = 16,
        ServoFilter1CoeffN0 = 17,
        ServoFilter1CoeffN1 = 18,
        ServoFilter1CoeffN2 = 19,
        ServoFilter1CoeffD1 = 20,
        ServoFilter1CoeffD2 = 21,
        AmplifierDeadtime = 22,
        RolloverCounts = 23,
        CurrentGainKi = 24,
        CurrentGainKp = 25,
        FaultMask = 26,
        FaultMaskDisable = 27,
        FaultMaskDecel = 28,
        EnableBrakeControl = 29,
        FaultMaskOutput = 30,
        ESTOPFaultInput = 31,
        PositionErrorThreshold = 32,
        AverageCurrentThreshold = 33,
        AverageCurrentTime = 34,
        VelocityCommandThreshold = 35,
        VelocityErrorThreshold = 36,
        SoftwareLimitLow = 37,
        SoftwareLimitHigh = 38,
        MaxCurrentClamp = 39,
        InPositionDistance = 40,
        MotorType = 41,
        CyclesPerRev = 42,
        CountsPerRev = 43,
        CommutationOffset = 44,
        AutoMsetTime = 45,
        AutoMsetCurrent = 46,
        PositionFeedbackType = 47,
        PositionFeedbackChannel = 48,
        VelocityFeedbackType = 49,
        VelocityFeedbackChannel = 50,
        EncoderMultiplicationFactor = 51,
        EncoderSineGain = 52,
        EncoderSineOffset = 53,
        EncoderCosineGain = 54,
        EncoderCosineOffset = 55,
        EncoderPhase = 56,
        LimitDecelDistance = 59,
        LimitDebounceTime = 60,
        EndOfTravelLimitSetup = 61,
        BacklashDistance = 62,
        FaultOutputSetup = 63,
        FaultOutputState = 64,
        IOSetup = 65,
        BrakeOutput = 66,
        EncoderDivider = 67,
        ExternalFaultDigitalInput = 68,
        BrakeDisableDelay = 69,
        MaxJogDistance = 70,
        DefaultSpeed = 71,
        DefaultRampRate = 72,
        AbortDecelRate = 73,
        HomeType = 74,
        HomeSetup = 75,
        HomeSpeed = 76,
        HomeOffset = 77,
        HomeRampRate = 78,
        DefaultWaitMode = 79,
        DefaultSCurve = 80,
        DataCollectionPoints = 81,
        StepperResolution = 83,
        StepperRunningCurrent = 84,
        StepperHoldingCurrent = 85,
        StepperVerificationSpeed = 86,
        LimitDebounceDistance = 87,
        ServoFilter2CoeffN0 = 88,
        ServoFilter2CoeffN1 = 89,
        ServoFilter2CoeffN2 = 90,
        ServoFilter2CoeffD1 = 91,
        ServoFilter2CoeffD2 = 92,
        ServoFilter3CoeffN0 = 93,
        ServoFilter3CoeffN1 = 94,
        ServoFilter3CoeffN2 = 95,
        ServoFilter3CoeffD1 = 96,
        ServoFilter3CoeffD2 = 97,
        GearCamSource = 98,
        GearCamIndex = 99,
        GearCamScaleFactor = 100,
        CamMaxNumPoints = 101,
        CamRolloverEnable = 102,
        CamOutputMask = 103,
        CamOffset = 104,
        GearCamAnalogDeadband = 105,
        PrintBufferSize = 106,
        ExternalCommandOffset = 107,
        SerialPort0BaudRate = 111,
        SerialPort0Setup = 112,
        TaskExecutionSetup = 113,
        CodeSize = 114,
        DataSize = 115,
        StackSize = 116,
        AutoRunProgram = 118,
        MaxJogSpeed = 123,
        GlobalIntegers = 124,
        GlobalDoubles = 125,
        DecimalPlaces = 126,
        TaskErrorAbortsAxis = 127,
        CalibrationFile1D = 128,
        UnitsName = 129,
        Socket2RemoteIPAddress = 130,
        Socket2Port = 131,
        Socket2Setup = 132,
        Socket2TransmissionSize = 133,
        Socket3RemoteIPAddress = 134,
        Socket3Port = 135,
        Socket3Setup = 136,
        Socket3TransmissionSize = 137,
        Socket2Timeout = 138,
        Socket3Timeout = 139,
        UserInteger0 = 141,
        UserInteger1 = 142,
        UserDouble0 = 143,
        UserDouble1 = 144,
        UserString0 = 145,
        UserString1 = 146,
        EnDatEncoderSetup = 147,
        EnDatEncoderResolution = 148,
        EnDatEncoderTurns = 149,
        CommandSetup = 150,
        HomePositionSet = 166,
        AxisFaultTerminatesTask = 167,
        TaskStopAbortsAxis = 168,
        FaultMaskDisableDelay = 170,
        CommandTerminatingCharacter = 177,
        CommandSuccessCharacter = 178,
        CommandInvalidCharacter = 179,
        CommandFaultCharacter = 180,
        HarmonicCancellation0Type = 185,
        HarmonicCancellation0Period = 186,
        HarmonicCancellation0Gain = 188,
        HarmonicCancellation0Phase = 189,
        HarmonicCancellation1Type = 190,
        HarmonicCancellation1Period = 191,
        HarmonicCancellation1Gain = 193,
        HarmonicCancellation1Phase = 194,
        HarmonicCancellation2Type = 195,
        HarmonicCancellation2Period = 196,
        HarmonicCancellation2Gain = 198,
        HarmonicCancellation2Phase = 199,
        CommandTimeout = 202,
        CommandTimeoutCharacter = 203,
        ResolverReferenceGain = 204,
        ResolverSetup = 205,
        ResolverReferencePhase = 206,
        SoftwareLimitSetup = 210,
        EmulatedQuadratureDivider = 213,
        HarmonicCancellation3Type = 214,
        HarmonicCancellation3Period = 215,
        HarmonicCancellation3Gain = 217,
        HarmonicCancellation3Phase = 218,
        HarmonicCancellation4Type = 219,
        HarmonicCancellation4Period = 220,
        HarmonicCancellation4Gain = 222,
        HarmonicCancellation4Phase = 223,
        EnhancedThroughputChannel = 224,
        EnhancedThroughputGain = 225,
        HarmonicCancellationSetup = 226,
        EnhancedThroughputCurrentClamp = 227,
        Analog0Filter0CoeffN0 = 228,
        Analog0Filter0CoeffN1 = 229,
        Analog0Filter0CoeffN2 = 230,
        Analog0Filter0CoeffD1 = 231,
        Analog0Filter0CoeffD2 = 232,
        Analog0Filter1CoeffN0 = 233,
        Analog0Filter1CoeffN1 = 234,
        Analog0Filter1CoeffN2 = 235,
        Analog0Filter1CoeffD1 = 236,
        Analog0Filter1CoeffD2 = 237,
        Analog1Filter0CoeffN0 = 238,
        Analog1Filter0CoeffN1 = 239,
        Analog1Filter0CoeffN2 = 240,
        Analog1Filter0CoeffD1 = 241,
        Analog1Filter0CoeffD2 = 242,
        Analog1Filter1CoeffN0 = 243,
        Analog1Filter1CoeffN1 = 244,
        Analog1Filter1CoeffN2 = 245,
        Analog1Filter1CoeffD1 = 246,
        Analog1Filter1CoeffD2 = 247,
        GlobalStrings = 248,
        DefaultRampMode = 252,
        DefaultRampTime = 253,
        DefaultRampDistance = 254,
        ServoFilterSetup = 255,
        FeedbackSetup = 256,
        EncoderMultiplierSetup = 257,
        FaultSetup = 258,
        ThresholdScheduleSetup = 259,
        ThresholdRegion2High = 260,
        ThresholdRegion2Low = 261,
        ThresholdRegion3GainKpos = 262,
        ThresholdRegion3GainKp = 263,
        ThresholdRegion3GainKi = 264,
        ThresholdRegion3GainKpi = 265,
        ThresholdRegion4High = 266,
        ThresholdRegion4Low = 267,
        ThresholdRegion5GainKpos = 268,
        ThresholdRegion5GainKp = 269,
        ThresholdRegion5GainKi = 270,
        ThresholdRegion5GainKpi = 271,
        DynamicScheduleSetup = 272,
        DynamicGainKposScale = 273,
        DynamicGainKpScale = 274,
        DynamicGainKiScale = 275,
        ServoFilter4CoeffN0 = 276,
        ServoFilter4CoeffN1 = 277,
        ServoFilter4CoeffN2 = 278,
        ServoFilter4CoeffD1 = 279,
        ServoFilter4CoeffD2 = 280,
        ServoFilter5CoeffN0 = 281,
        ServoFilter5CoeffN1 = 282,
        ServoFilter5CoeffN2 = 283,
        ServoFilter5CoeffD1 = 284,
        ServoFilter5CoeffD2 = 285,
        ServoFilter6CoeffN0 = 286,
        ServoFilter6CoeffN1 = 287,
        ServoFilter6CoeffN2 = 288,
        ServoFilter6CoeffD1 = 289,
        ServoFilter6CoeffD2 = 290,
        ServoFilter7CoeffN0 = 291,
        ServoFilter7CoeffN1 = 292,
        ServoFilter7CoeffN2 = 293,
        ServoFilter7CoeffD1 = 294,
        ServoFilter7CoeffD2 = 295,
        LinearAmpMaxPower = 296,
        LinearAmpDeratingFactor = 297,
        LinearAmpBusVoltage = 298,
        MotorResistance = 299,
        MotorBackEMFConstant = 300,
        RolloverMode = 303,
        ResolverCoarseChannel = 306,
        ResolverFeedbackRatio = 307,
        ResolverFeedbackOffset = 308,
        BrakeEnableDelay = 309,
        InPositionTime = 319,
        StaticFrictionCompensation = 324,
        ExternalFaultAnalogInput = 424,
        ExternalFaultThreshold = 425,
        AnalogFilterSetup = 482,
        DefaultRampType = 485,
        ModbusMasterSlaveIPAddress = 489,
        ModbusMasterSlavePort = 490,
        ModbusMasterSlaveID = 491,
        ModbusMasterInputWords = 492,
        ModbusMasterOutputWords = 493,
        ModbusMasterInputBits = 494,
        ModbusMasterOutputBits = 495,
        ModbusMasterSetup = 496,
        ModbusMasterVirtualInputs = 499,
        ModbusMasterVirtualOutputs = 500,
        ModbusMasterOutputWordsSections = 501,
        ModbusMasterOutputBitsSections = 502,
        ModbusMasterRWReadOffset = 503,
        ModbusMasterInputWordsOffset = 504,
        ModbusMasterOutputWordsOffset = 505,
        ModbusMasterInputBitsOffset = 506,
        ModbusMasterOutputBitsOffset = 507,
        ModbusMasterStatusWordsOffset = 508,
        ModbusMasterStatusBitsOffset = 509,
        ModbusMasterVirtualInputsOffset = 510,
        ModbusMasterVirtualOutputsOffset = 511,
        ModbusMasterRWWriteOffset = 512,
        ModbusMasterFunctions = 513,
        ModbusMasterSlaveType = 514,
        ModbusSlaveUnitID = 516,
        ModbusSlaveInputWords = 517,
        ModbusSlaveOutputWords = 518,
        ModbusSlaveInputBits = 519,
        ModbusSlaveOutputBits = 520,
        ModbusSlaveInputWordsOffset = 521,
        ModbusSlaveOutputWordsOffset = 522,
        ModbusSlaveInputBitsOffset = 523,
        ModbusSlaveOutputBitsOffset = 524,
        ModbusSlaveRWReadOffset = 525,
        ModbusSlaveRWWriteOffset = 526,
        CurrentOffsetA = 662,
        CurrentOffsetB = 663,
        FaultAckMoveOutOfLimit = 665,
        CommandShaperSetup = 666,
        CommandShaperTime00 = 667,
        CommandShaperTime01 = 668,
        CommandShaperTime02 = 669,
        CommandShaperTime03 = 670,
        CommandShaperTime04 = 671,
        CommandShaperTime05 = 672,
        CommandShaperTime06 = 673,
        CommandShaperTime07 = 674,
        CommandShaperTime08 = 675,
        CommandShaperTime09 = 676,
        CommandShaperTime10 = 677,
        CommandShaperTime11 = 678,
        CommandShaperTime12 = 679,
        CommandShaperTime13 = 680,
        CommandShaperTime14 = 681,
        CommandShaperTime15 = 682,
        CommandShaperCoeff00 = 683,
        CommandShaperCoeff01 = 684,
        CommandShaperCoeff02 = 685,
        CommandShaperCoeff03 = 686,
        CommandShaperCoeff04 = 687,
        CommandShaperCoeff05 = 688,
        CommandShaperCoeff06 = 689,
        CommandShaperCoeff07 = 690,
        CommandShaperCoeff08 = 691,
        CommandShaperCoeff09 = 692,
        CommandShaperCoeff10 = 693,
        CommandShaperCoeff11 = 694,
        CommandShaperCoeff12 = 695,
        CommandShaperCoeff13 = 696,
        CommandShaperCoeff14 = 697,
        CommandShaperCoeff15 = 698,
        CommandShaper0Type = 703,
        CommandShaper0Frequency = 704,
        CommandShaper0Damping = 705,
        CommandShaper1Type = 706,
        CommandShaper1Frequency = 707,
        CommandShaper1Damping = 708,
        ResoluteEncoderSetup = 715,
        ResoluteEncoderResolution = 716,
        ResoluteEncoderUserResolution = 717,
        AutofocusInput = 721,
        AutofocusTarget = 722,
        AutofocusDeadband = 723,
        AutofocusGainKi = 724,
        AutofocusGainKp = 725,
        AutofocusLimitLow = 726,
        AutofocusLimitHigh = 727,
        AutofocusSpeedClamp = 728,
        AutofocusHoldInput = 729,
        AutofocusSetup = 730,
        ExternalSyncFrequency = 731,
        GainPff = 762,
        AutofocusInitialRampTime = 763,
        AutofocusGainKi2 = 769,
        EnDatEncoderIncrementalResolution = 770,
        MarkerSearchThreshold = 771,
        GainKd1 = 779,
        GainKp1 = 780,
        VelocityCommandThresholdBeforeHome = 781,
        InPosition2Distance = 789,
        InPosition2Time = 790,
        StepperRunningCurrentDelay = 791,
        ExternalVelocityAverageTime = 792,
        Class1InputIntegers = 794,
        Class1InputIntegersOffset = 795,
        Class1OutputIntegers = 796,
        Class1OutputIntegersOffset = 797,
        Class1InputDoubles = 798,
        Class1InputDoublesOffset = 799,
        Class1OutputDoubles = 800,
        Class1OutputDoublesOffset = 801,
        AbsoluteFeedbackOffset = 802,
        EnhancedTrackingScale = 805,
        EnhancedTrackingBandwidth = 806,
        Analog0InputOffset = 807,
        Analog1InputOffset = 808,
        Analog2InputOffset = 809,
        Analog3InputOffset = 810,
        EnhancedTrackingSetup = 811,
        EncoderMarkerAlignment = 814,
        EncoderRadiusThresholdLow = 815,
        EncoderRadiusThresholdHigh = 816,
        GainKsi1 = 817,
        GainKsi2 = 818,
        FeedforwardAdvance = 824,
        StepperDampingGain = 848,
        StepperDampingCutoffFrequency = 849
    };

    /// <inheritdoc />
    public AerotechConfig Config { get; set; } = new();

    #endregion

    #region Locking

    /// <summary>
    /// Scope guards for the two locks, used in using blocks so the lock is released in Dispose even
    /// when the guarded code throws. As ReaderWriterLockSlim requires, each must be disposed on the
    /// thread that created it.
    /// </summary>
    private class ControllerWriteLock : IDisposable
    {
        private readonly AerotechMotorController _motorController;

        public ControllerWriteLock(AerotechMotorController motorController)
        {
            _motorController = motorController;
            _motorController._controllerLock.EnterWriteLock();
        }

        public void Dispose()
        {
            _motorController._controllerLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Exclusive device lock for changing the queued request, the error or the position; the motion
    /// thread's finally also takes it.
    /// </summary>
    private class DeviceWriteLock : IDisposable
    {
        private readonly AerotechMotorController _motorController;

        public DeviceWriteLock(AerotechMotorController motorController)
        {
            _motorController = motorController;
            _motorController._deviceLock.EnterWriteLock();
        }

        public void Dispose()
        {
            _motorController._deviceLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Shared device lock for IsBusy and CurrentPosition reads. Readers may run together but wait
    /// for any writer.
    /// </summary>
    private class DeviceReadLock : IDisposable
    {
        private readonly AerotechMotorController _motorController;

        public DeviceReadLock(AerotechMotorController motorController)
        {
            _motorController = motorController;
            _motorController._deviceLock.EnterReadLock();
        }

        public void Dispose()
        {
            _motorController._deviceLock.ExitReadLock();
        }
    }

    #endregion

    #region Device Control

    /// <inheritdoc />
    public void Init()
    {
        // The order matters: the socket must be connected before any SendCommand, and the axis is
        // enabled, PSO armed and the ramp and homing parameters set before the motion thread
        // starts taking requests.
        _logger.Info("Initializing Aerotech Controller: Server='{0}' Port={1}", Config.Hostname, Config.Port);
        
        _client = new TcpClient();
        _logger.Info("Socket Options: KeepAlive={0}", _client.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));
                        
        _logger.Debug("Connecting to Server '{0}' Port={1}...", Config.Hostname, Config.Port);
        // Blocks until connected, and throws SocketException if the host cannot be reached, before
        // any command is sent or the thread starts.
        _client.Connect(Config.Hostname, Config.Port);
        _logger.Info("Socket Options: KeepAlive={0}", _client.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));

        SendCommand("ENABLE");
        SendCommand("PSOCONTROL ON");
        SendCommand("PSOCONTROL ARM");
        SendCommand("RAMP MODE RATE");
        // Interpolated with the current culture, but 20.0 formats as "20" in every culture, so no
        // decimal separator reaches the controller.
        SendCommand($"SETPARM({(int) Parameter.HomeSpeed}, {20.0})");               // [mm/s]
        SendCommand($"SETPARM({(int) Parameter.FaultAckMoveOutOfLimit}, 1)");

        // Acknowledges pending faults once the parameters are in place. Any reply other than '%'
        // throws from SendCommand, and Init then stops here without starting the motion thread.
        SendCommand("FAULTACK");
        
        // Sets only the tracked commanded position; no move is sent.
        CurrentPosition = 0;

        // A fresh cancellation source per Init, since Shutdown leaves the last one cancelled.
        _cancellation = new();
        // A foreground thread by default, so it keeps the process alive until Shutdown cancels it.
        _motionThread = new Thread(ExecuteMotion)
        {
            Name = "Aerotech Motion Thread"
        };
        _motionThread.Start();
    }

    /// <inheritdoc />
    public void Shutdown()
    {
        // Returns at once before Init or after an earlier Shutdown, so Dispose may be called more
        // than once.
        if (_client == null) return;

        // Wakes the motion thread from its WaitAny. A home or move already waiting for its reply
        // still runs until the controller answers.
        _cancellation.Cancel();

        // Waits up to 5 * 10000 ms for the thread to end. If it does not, Interrupt raises
        // ThreadInterruptedException in it when it is blocked in a wait; the general catch logs
        // that, and the loop then sees the cancelled token and exits.
        if (_motionThread != null && !_motionThread.Join(5 * 10000))
        {
            _motionThread.Interrupt();
            _motionThread.Join(5 * 10000);

            _motionThread = null;
        }


        // These go through SendCommand and so wait for the controller lock, after the motion
        // thread has ended or been interrupted.
        if (_client.Connected)
        {
            SendCommand("DISABLE");
            SendCommand("PSOCONTROL OFF");
        }

        // With _client back to null, a later Init opens a new connection.
        _client.Close();
        _client = null;
    }

    /// <inheritdoc />
    public void Reset()
    {
        // Sent straight from the calling thread under the controller lock. It does not touch a
        // queued request or the motion thread's state.
        SendCommand("RESET");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Shutdown();
    }

    /// <summary>
    /// Sends one command and returns the reply text after the acknowledgement character, throwing
    /// for any acknowledgement other than '%'. The controller write lock covers the whole send and
    /// receive, so a reply is never matched to another thread's command.
    /// </summary>
    private string SendCommand(string command)
    {
        using (new ControllerWriteLock(this))
        {
            _logger.Debug("TxD: {0}", command);

            var length = command.Length;

            // The (byte) cast keeps only the low 8 bits of each char, so commands are expected to
            // be ASCII. Afterwards the buffer holds the command followed by '\n', and length
            // counts both.
            var i = length;
            while (--i >= 0)
            {
                _buffer[i] = (byte) command[i];
            }
            _buffer[length++] = (byte) '\n';

            var transmittedBytes = _client!.Client.Send(_buffer, length, SocketFlags.None);
            // A short send count is treated as a failure of the whole command.
            if (transmittedBytes != length)
            {
                throw new Exception($"Failed to send command '{command}: expected to transmit {length} bytes but only {transmittedBytes} were transmitted");
            }

            // Whatever a single Receive returns is taken as the complete reply; 0 means the peer
            // closed the connection.
            var receivedBytes = _client.Client.Receive(_buffer, 0, _buffer.Length, 0);
            if (receivedBytes <= 0)
            {
                throw new Exception($"Failed to send command '{command}: did not receive an acknowledgement");
            }

            // The first byte is the acknowledgement that the switch below handles.
            var ack = (char) _buffer[0];

            // Decrementing turns the count into the index of the last byte, and a trailing '\n'
            // there is dropped from the count.
            if (_buffer[--receivedBytes] == '\n')
            {
                receivedBytes--;
            }

            // Example: "%12.5\n" is 6 bytes, index 5 is '\n', leaving a count of 4, so bytes 1 to
            // 4 give "12.5". A lone "%" gives an empty response.
            var response = Encoding.UTF8.GetString(_buffer, 1, receivedBytes);
            _logger.Debug("RxD: Ack='{0}' Response='{1}'", ack, response);

            switch (ack)
            {
                // Command executed successfully
                case '%':
                    return response;

                // Command NOT executed and error message returned
                case '!':
                    throw new Exception($"Failed to send command '{command}: received NAK (response = '{response}'");

                // Command NOT executed and error state of axis and/or task asserted
                case '#':
                    throw new Exception($"Failed to send command '{command}: received FAULT (response = '{response}'");

                default:
                    throw new Exception($"Failed to send command '{command}: received unknown confirmation code '{ack}' (response = '{response}'");
            }
        }
    }

    /// <summary>
    /// Body of the motion thread. It waits for a request or cancellation, runs one home or move,
    /// records any error, then clears the request and signals completion. It stays in the loop
    /// after errors, so later requests are still served.
    /// </summary>
    private void ExecuteMotion()
    {
        using (new DeviceWriteLock(this))
        {
            _exception = null;
        }

        // Captured once. Init creates a new source before starting each thread, so this thread
        // only sees its own token.
        var cancellationToken = _cancellation.Token;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Index 0 is the start signal, and the cancellation handle returns 1 and ends the
                // loop. The break still runs the finally below, so a last completion signal is
                // raised on shutdown.
                if (WaitHandle.WaitAny(new WaitHandle[] {_startMotion, cancellationToken.WaitHandle}) != 0) break;

                bool shouldHome;
                double position;
                double velocity;
                double acceleration;

                using (new DeviceWriteLock(this))
                {
                    // A start signal with no request is ignored. The continue still passes through
                    // the finally, which sets _motionDone.
                    if (_motionParameter == null) continue;

                    shouldHome = _motionParameter.ShouldHome;
                    position = _motionParameter.Position;
                    velocity = _motionParameter.Velocity;
                    acceleration = _motionParameter.Acceleration;

                    // An error from an earlier request is dropped here, so WaitUntilDone reports
                    // only this request's outcome.
                    _exception = null;
                }

                if (shouldHome)
                {
                    _logger.Debug("Homing...");
                    SendCommand("HOME");
                    // Once the controller has replied to HOME, homing makes 0 the new tracked
                    // position.
                    CurrentPosition = 0;
                    _logger.Debug("Homed");
                }
                else
                {
                    _logger.Debug("Moving...");

                    // Holding the controller lock across both commands keeps another thread's
                    // command from being sent between the ramp rate and the move it applies to.
                    using (new ControllerWriteLock(this))
                    {
                        // Invariant culture keeps '.' as the decimal separator. Example:
                        // acceleration 0.5 sends "RAMP RATE 500000000", and position 250 with
                        // velocity 0.25 sends "MOVEABS D 0.25 F 250".
                        SendCommand(string.Create(CultureInfo.InvariantCulture, $"RAMP RATE {1_000_000_000 * acceleration}"));
                        SendCommand(string.Create(CultureInfo.InvariantCulture, $"MOVEABS D {0.001 * position} F {1000 * velocity}"));       // [mm]    -> [m]
                    }
                    // Set only after the controller accepted the move. A failed command skips this
                    // line and leaves the previous target.
                    CurrentPosition = position;
                    _logger.Debug("Moved");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and thread abort end the loop without storing an error; the finally
                // still runs.
                break;
            }
            catch (ThreadAbortException)
            {
                break;
            }
            catch (SocketException socketException)
            {
                // Socket failures are stored like any other error, so WaitUntilDone rethrows them.
                // They are also logged with their error codes and every inner exception.
                using (new DeviceWriteLock(this))
                {
                    _exception = socketException;
                }

                _logger.Error(socketException, "Aerotech Socket Error");
                _logger.Error(socketException.ToString());
                _logger.Error($"SEC={socketException.SocketErrorCode}, EC={socketException.ErrorCode}, NEC={socketException.NativeErrorCode}");
                Exception? ex = socketException;
                while ((ex = ex.InnerException) != null)
                {
                    _logger.Error(ex, "Exception");
                }
            }
            catch (Exception exception)
            {
                // Any other error is stored for WaitUntilDone, including a NAK or FAULT reply
                // turned into an exception by SendCommand.
                using (new DeviceWriteLock(this))
                {
                    _exception = exception;
                }

                _logger.Error(exception, "Aerotech Error");
            }
            finally
            {
                // Runs on success, error, continue and break alike. Clearing the request ends
                // IsBusy before _motionDone is set, so a caller woken by the event can enqueue
                // again at once.
                using (new DeviceWriteLock(this))
                {
                    _motionParameter = null;
                }

                _motionDone.Set();
            }
        }
    }

    /// <summary>
    /// Allows one request at a time. The check and the assignment happen under one write lock, so
    /// two callers cannot both pass the busy test; the second gets InvalidOperationException.
    /// </summary>
    private void EnqueueMotion(MotionParameterSet motionParameter)
    {
        using (new DeviceWriteLock(this))
        {
            // IsBusy takes the read lock again inside this write lock, which the recursive policy
            // allows.
            if (IsBusy)
            {
                throw new InvalidOperationException("Axis is already in motion");
            }

            _motionParameter = motionParameter;
        }

        // Reset before signalling, so a waiter cannot take the previous request's completion for
        // this one.
        _motionDone.Reset();
        _startMotion.Set();
    }

    #endregion

    #region Motion Control

    /// <inheritdoc />
    public void Home(double velocity)
    {
        _logger.Debug("Home: velocity={0}", velocity);
        // Only queues the request. The caller uses WaitUntilDone to learn when homing ended and
        // whether it failed.
        EnqueueMotion(new() {ShouldHome = true, Velocity = velocity});
    }

    /// <inheritdoc />
    public double GetRealPitch(double pitch)
    {
        // Returns the pitch rounded to a whole number of controller counts. The 0.001 factor and
        // the final * 1000 cancel out, so the result stays in the caller's unit. Example: with
        // 1000 counts per unit and pitch 12.7, 12.7 counts rounds to 13, giving 13. Math.Round
        // rounds midpoints to even, so 12.5 counts becomes 12.
        var countsPerUnitParameter = double.Parse(SendCommand($"GETPARM({(int) Parameter.CountsPerUnit})"), CultureInfo.InvariantCulture);       // Ticks per mm
        var pitchInTicks = 0.001 * pitch * countsPerUnitParameter;
        _logger.Debug("Pitch={0} Ticks={1} Ticks (Rounded)={2} Ticks/mm={3}", pitch, pitchInTicks, Math.Round(pitchInTicks), countsPerUnitParameter);
        return Math.Round(pitchInTicks) / countsPerUnitParameter * 1000;
    }

    /// <inheritdoc />
    public void ConfigureTrigger(double pitch)
    {
        // Holds the controller lock across the whole sequence, so no other command lands between
        // the PSO reset and the final ARM.
        using (new ControllerWriteLock(this))
        {
            var countsPerUnitParameter = double.Parse(SendCommand($"GETPARM({(int) Parameter.CountsPerUnit})"), CultureInfo.InvariantCulture);       // Ticks per mm
            var pitchInTicks = 0.001 * pitch * countsPerUnitParameter;

            SendCommand("PSOCONTROL RESET");
            SendCommand("PSOTRACK INPUT 1");
            // The distance is rounded to whole counts as in GetRealPitch, so the pulses match the
            // pitch it reports.
            SendCommand($"PSODISTANCE FIXED {Math.Round(pitchInTicks)}");
            SendCommand($"PSOPULSE TIME {/* μs */100}, {/* μs */50}");
            SendCommand("PSOOUTPUT PULSE");
            SendCommand("PSOCONTROL ARM");
        }
    }

    /// <inheritdoc />
    public void Move(double position, double velocity, double acceleration)
    {
        // Queues the move and returns. The motion thread converts the units when it builds the
        // commands.
        _logger.Debug("Move: position={0}, velocity={1}, acceleration={2}", position, velocity, acceleration);
        EnqueueMotion(new()
        {
            ShouldHome = false,
            Position = position,
            Velocity = velocity,
            Acceleration = acceleration
        });
    }

    /// <inheritdoc />
    public void WaitUntilDone(int timeout)
    {
        // Blocks until the queued request finishes, then reports its outcome: a stored error is
        // rethrown, and otherwise the measured position is compared with the commanded one.
        // timeout is in milliseconds, and -1 waits without limit.
        _logger.Debug("Wait Until Done: Timeout={0}", timeout);
        // Returns at once when nothing is queued and no finished request is left to report, so an
        // error from an earlier, already reported request is not rethrown here.
        if (!IsBusy && !_motionDone.WaitOne(0)) return;

        var result = WaitHandle.WaitAny(new WaitHandle[] {_motionDone}, timeout);
        // On timeout the request stays queued and _motionDone is left alone, so a later call can
        // wait for the same request again.
        if (result == WaitHandle.WaitTimeout)
        {
            var message = $"Motion did not finish within the expected timeout period of {timeout}ms";
            _logger.Debug(message);
            throw new TimeoutException(message);
        }

        using (new DeviceWriteLock(this))
        {
            // The request is reported once; a later wait without a new request returns at once.
            _motionDone.Reset();
            if (_exception != null)
            {
                throw _exception;
            }

            // The PFBKPROG reply is multiplied by 1000 into the unit of CurrentPosition, the
            // inverse of the 0.001 used when building MOVEABS.
            var actualPosition = Convert.ToDouble(SendCommand("PFBKPROG"), CultureInfo.InvariantCulture) * 1000;
            // The tolerance is 10 in that unit. Example: a target of 250 with reply 0.2551 gives
            // 255.1, a gap of 5.1, which passes; a reply of 0.262 gives 262 and throws
            // MotorException. After homing the target is 0.
            if (Math.Abs(actualPosition - CurrentPosition) > 10)
            {
                var message = $"Required position {CurrentPosition} not reached, actual position {actualPosition}!";
                _logger.Debug(message);
                throw new MotorException(message);
            }
        }
        _logger.Debug("Done");
    }

    /// <inheritdoc />
    public void Abort()
    {
        _logger.Debug("Abort");
        // The motion thread holds the controller lock until its home or move is answered, so the
        // ABORT goes over a connection of its own.
        using (var client = new TcpClient(Config.Hostname, Config.Port))
        {
            var reply = new byte[_buffer.Length];
            client.Client.Send(Encoding.ASCII.GetBytes("ABORT\n"));
            // Only the first reply byte is checked. A closed connection returns 0 bytes, leaves
            // that byte at 0 and also throws.
            if (client.Client.Receive(reply) <= 0 || reply[0] != '%')
                throw new Exception($"Failed to send command 'ABORT': received '{(char) reply[0]}'");
        }
        // Gives the motion thread 500 ms to finish. This can throw TimeoutException, rethrow the
        // aborted request's stored error, or fail the position check.
        WaitUntilDone(500);
        _logger.Debug("Motion aborted");
    }

    #endregion
}
