/*
 * Drives image acquisition by combining a motor axis, a camera and a frame grabber, whose concrete
 * types are read from configuration and created by reflection in Init. Acquire checks the
 * requested window against the scan area and moves to its start. It then sets the trigger pitch,
 * illumination and grabber geometry, starts the grab on a background task, and sweeps the window
 * at scan speed. Finally it stores the image and its metadata. Init must run before Home, Acquire
 * or Reset, because those use the devices and the config that Init sets. Callers give positions
 * relative to the configured home offset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using OBNELIN.ScanfieldCalibrator.Configuration;
using OBNELIN.ScanfieldManager;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public sealed class Imager : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _eventLogger = LogManager.GetLogger("eventLogger");

        private IMotorController _motorController;
        private ICamera _camera;
        private IFrameGrabber _frameGrabber;
        private ImagerConfig _imagerConfig;

        public event EventHandler Acquired;

        public ImageMetadata LastMetadata { get; private set; }

        public SfcBitmap LastImage { get; private set; }

        public AcquisitionConfig AcquisitionConfig { get; set; } = new AcquisitionConfig();

        public Imager()
        {
            LastMetadata = new ImageMetadata { Author = "OBNELIN", Source = "Unknown", Comment = "" };
        }

        public void Dispose()
        {
            Shutdown();
        }

        public void Init()
        {
            _imagerConfig = SFCConfig.Instance.ImagerConfig;

            string motorControllerStr = _imagerConfig.MotorController;
            string cameraStr = _imagerConfig.Camera;
            string frameGrabberStr = _imagerConfig.FrameGrabber;
            // When BootedImageID is 0, the configured types are replaced with the emulated motor,
            // camera and frame grabber, so no hardware is needed.
            if (SFC.Instance.BootedImageID == 0)
            {
                motorControllerStr = typeof(EmulatedMotorController).ToString();
                cameraStr = typeof(EmulatedCamera).ToString();
                frameGrabberStr = typeof(EmulatedFrameGrabber).ToString();
            }

            _logger.Info("Initializing imager with motor type: '{0}'", motorControllerStr);
            // Type.GetType with a name that is not assembly-qualified finds only types in the
            // calling assembly or the core library. The returned type's assembly is then used to
            // create the instance by the same name. A null Type here makes GetAssembly throw.
            var assembly = System.Reflection.Assembly.GetAssembly(Type.GetType(motorControllerStr));
            _motorController = (IMotorController)assembly.CreateInstance(motorControllerStr);
            // Each of the two hardware controllers gets its JSON config before Init is called.
            if (_motorController is AerotechMotorController aerotech)
                aerotech.Config = SFCConfig.ReadConfig<AerotechConfig>("AerotechConfig.json");
            if (_motorController is TechnosoftMotorController technosoft)
                technosoft.Config = SFCConfig.ReadConfig<TechnosoftConfig>("TechnosoftConfig.json");
            _motorController.Init();

            _logger.Info("Initializing imager with camera type: '{0}'", cameraStr);
            assembly = System.Reflection.Assembly.GetAssembly(Type.GetType(cameraStr));
            _logger.Info("Instantiating camera from assembly: '{0}'", assembly);
            _camera = (ICamera)assembly.CreateInstance(cameraStr);
            _logger.Info("Instantiated camera from assembly: '{0}'", assembly);

            _logger.Info("Initializing imager with framegrabber type: '{0}'", frameGrabberStr);
            assembly = System.Reflection.Assembly.GetAssembly(Type.GetType(frameGrabberStr));
            _frameGrabber = (IFrameGrabber)assembly.CreateInstance(frameGrabberStr);
            // The frame grabber gets its camera before its own Init, and the camera itself is
            // initialised last.
            _frameGrabber.Camera = _camera;
            _frameGrabber.Init();

            _camera.Init();
        }

        /// <summary>
        /// Each device is shut down and dropped through null-conditional calls, so a second
        /// Shutdown or Dispose does nothing further.
        /// </summary>
        public void Shutdown()
        {
            _logger.Info("Shutting down imager");

            LastImage = null;
            _motorController?.Shutdown();
            _motorController = null;
            _camera?.Shutdown();
            _camera = null;
            _frameGrabber?.Shutdown();
            _frameGrabber = null;
        }

        public void Reset()
        {
            _logger.Info("Reseting imager");

            LastImage = null;
            // The motor reset runs on a pool thread, in parallel with the frame grabber reset. The
            // result of Wait is ignored, so a motor reset that takes longer than one second does
            // not make Reset fail.
            var task = Task.Factory.StartNew(() => _motorController.Reset());
            _frameGrabber.Reset();

            task.Wait(1000);
        }

        private static string GetHostname()
        {
            return SFC.ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|')[0];
        }

        public void CheckSerialNumber()
        {
            // Replaces the serial number only when it is configured as "0000" and one can be
            // parsed from the host name. The host name is the first '|'-separated field of the
            // script's output. The new value is then written back to the config.
            if (_imagerConfig.SerialNumber == "0000" && Utils.TryGetSerialNumberFromHostName(GetHostname(), out string serialnumber))
            {
                _imagerConfig.SerialNumber = serialnumber;
                SFCConfig.Instance.WriteImageConfig();
            }
        }

        public void Home()
        {
            _logger.Info("Homing");
            _motorController.Home(_imagerConfig.HomeVelocity);
            // The timeout in milliseconds is 0.001 * SizeX / HomeVelocity plus 5000. For example,
            // SizeX 300000 and HomeVelocity 50 give 6 + 5000 = 5006.
            var timeout = (int)(0.001 * _imagerConfig.SizeX / _imagerConfig.HomeVelocity) + 5 * 1000;
            _motorController.WaitUntilDone(timeout);
            // After homing, goes to logical 0, which is the physical position HomeOffsetX.
            MoveAtFastSpeed(0, true);
        }

        private void Move(double position, double velocity, double acceleration, bool waitUntilDone)
        {
            // Callers pass positions relative to the home offset, while the motor receives
            // physical positions.
            position += _imagerConfig.HomeOffsetX;
            // The timeout comes from the distance before the move starts. From 0 to 20000 at
            // velocity 10 gives (int)2 + 2000 = 2002 ms.
            var timeout = (int)(0.001 * Math.Abs(_motorController.CurrentPosition - position) / velocity) + 2000;
            _motorController.Move(position, velocity, acceleration);
            if (waitUntilDone)
                _motorController.WaitUntilDone(timeout);
        }

        private void MoveAtFastSpeed(double position, bool waitUntilDone)
        {
            Move(position, _imagerConfig.FastVelocity, _imagerConfig.FastAcceleration, waitUntilDone);
        }

        private void MoveAtScanSpeed(double position, bool waitUntilDone)
        {
            Move(position, _imagerConfig.ScanVelocity, _imagerConfig.ScanAcceleration, waitUntilDone);
        }

        /// <summary>
        /// Requires the window to lie inside the scan area on both axes. For example, StartX 100
        /// with SizeX 500 on an area 550 wide ends at 600 and is rejected. The sizes themselves are
        /// not checked.
        /// </summary>
        private void CheckAcquisitionConfig()
        {
            if (AcquisitionConfig.StartX < 0)
                throw new ArgumentException($"Acquisition start X (={AcquisitionConfig.StartX}) must not be negative");
            if (AcquisitionConfig.StartY < 0)
                throw new ArgumentException($"Acquisition start Y (={AcquisitionConfig.StartY}) must not be negative");

            if (AcquisitionConfig.StartX + AcquisitionConfig.SizeX > _imagerConfig.SizeX)
                throw new ArgumentException($"Acquisition end X (={AcquisitionConfig.StartX + AcquisitionConfig.SizeX}) exceeds scan area of {_imagerConfig.SizeX}");
            if (AcquisitionConfig.StartY + AcquisitionConfig.SizeY > _imagerConfig.SizeY)
                throw new ArgumentException($"Acquisition end Y (={AcquisitionConfig.StartY + AcquisitionConfig.SizeY}) exceeds scan area of {_imagerConfig.SizeY}");
        }

        public void Acquire()
        {
            _logger.Info("Acquiring image: {0}", AcquisitionConfig);

            CheckAcquisitionConfig();

            _eventLogger.Info("Acquire");

            // Lets the unwaited return move from a previous Acquire finish before the new
            // acquisition starts.
            _motorController.WaitUntilDone(30 * 1000);
            MoveAtFastSpeed(AcquisitionConfig.StartX, true);

            // Configure Frame Grabber
            double nativeresolution = 25400 / AcquisitionConfig.Dpi;
            // For example, Dpi 400 gives a native resolution of 63.5, and the emulated controller
            // returns the same pitch.
            double realPitch = _motorController.GetRealPitch(nativeresolution);
            _motorController.ConfigureTrigger(realPitch);
            _camera.EnableIllumination(true);
            _camera.SetIllumination(AcquisitionConfig.Illumination);
            _camera.SetResolution(AcquisitionConfig.Dpi);

            _frameGrabber.FrameGrabberConfig.ExposureTime = AcquisitionConfig.ExposureTime;
            _frameGrabber.FrameGrabberConfig.OffsetY = 0;
            // Grabber columns follow acquisition Y, and grabber lines follow the sweep along X.
            // Adding 0.5 before the int cast rounds non-negative values to the nearest pixel.
            _frameGrabber.FrameGrabberConfig.OffsetX = (int)((AcquisitionConfig.StartY + _imagerConfig.HomeOffsetY) / nativeresolution + 0.5);
            // The line count is the sweep length divided by the trigger pitch: SizeX 25400 at
            // pitch 63.5 gives 400. The next line subtracts 2, giving 398, and clamps the result
            // at 0.
            _frameGrabber.FrameGrabberConfig.Height = (int)(AcquisitionConfig.SizeX / realPitch + 0.5);
            _frameGrabber.FrameGrabberConfig.Height = (_frameGrabber.FrameGrabberConfig.Height > 2) ? _frameGrabber.FrameGrabberConfig.Height - 2 : 0;
            _frameGrabber.FrameGrabberConfig.Width = (int)(AcquisitionConfig.SizeY / nativeresolution + 0.5);
            _frameGrabber.FrameGrabberConfig.ColorImage = AcquisitionConfig.ColorImage;

            // use desired acquisition speed from image config
            var velocity = _imagerConfig.ScanVelocity;
            var timeout = (int)(0.001 * AcquisitionConfig.SizeX / velocity) + 2000;
            // The event ensures RequestImage has been issued before the scan move starts, so the
            // grab is armed first. The task has 500 ms to get that far.
            var signal = new AutoResetEvent(false);
            var task = Task<SfcBitmap>.Factory.StartNew(() =>
            {
                _logger.Info("Acquiring image: timeout={0}", timeout);
                _frameGrabber.RequestImage();
                signal.Set();
                var image = _frameGrabber.FetchImage(timeout);
                _logger.Info("Acquired");
                return image;
            });
            if (!signal.WaitOne(500))
                throw new TimeoutException("Failed to acquire an image: acquisition thread did not start");
            signal.Dispose();
            MoveAtScanSpeed(AcquisitionConfig.StartX + AcquisitionConfig.SizeX, true);
            // Task.Wait throws an AggregateException if the grab task itself failed.
            if (!task.Wait(timeout))
            {
                throw new TimeoutException(
                    $"Could not acquire an image within the timeout period of {timeout}ms");
            }

            string[] netinfo = SFC.ExecuteShellCmd("/opt/OBNELIN/scripts/getNetinfo.sh").Split('|');
            LastMetadata.Source = $"Model: {_imagerConfig.Model}, SN: {_imagerConfig.SerialNumber}, Hostname: {netinfo[0]}";
            LastMetadata.DpiX = (int)AcquisitionConfig.Dpi;
            LastMetadata.DpiY = (int)AcquisitionConfig.Dpi;
            LastMetadata.PositionX = (int)AcquisitionConfig.StartX;
            // PositionY is derived from the rounded pixel offset, so it includes HomeOffsetY and
            // snaps to whole pixels. StartY 1000 with no home offset and a native resolution of
            // 63.5 gives offset 16 and PositionY 1016.
            LastMetadata.PositionY = (int)(_frameGrabber.FrameGrabberConfig.OffsetX * nativeresolution);

            // Cleared before the optional refill, so readings from an earlier image never carry
            // over when no temperature controller is present.
            LastMetadata.Temperatures.Clear();
            if (SFC.Instance.TemperatureController != null)
            {
                LastMetadata.Temperatures.AddRange(SFC.Instance.TemperatureController.GetTemp());
                LastMetadata.Comment = SFC.Instance.TemperatureController.ToString();
            }

            // The image is stored before Acquired fires, so handlers can read LastImage and
            // LastMetadata.
            LastImage = task.Result;
            Acquired?.Invoke(this, EventArgs.Empty);

            // The return move is not waited for; the next Acquire waits for it first.
            MoveAtFastSpeed(0, false);
        }
    }
}
