/*
 * Emulates a single motion axis with no hardware. Home and Move each start a background task that
 * sleeps, then updates the position and clears the busy flag, while WaitUntilDone blocks on that
 * task. All state reads and writes go through one recursive reader-writer lock, wrapped in two
 * disposable helpers so that a using statement releases it. Move throws until a home task has
 * completed, so Home must come first. Init, Shutdown, Reset, Abort and ConfigureTrigger only log,
 * and GetRealPitch returns its input unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public sealed class EmulatedMotorController : IMotorController
    {
        #region Private members
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Recursion is required because Home and Move hold the write lock and then call the IsBusy
        /// setter, which enters the write lock again on the same thread.
        /// </summary>
        private readonly ReaderWriterLockSlim _deviceLock = new(LockRecursionPolicy.SupportsRecursion);

        private bool _isHomed;
        private Task _moveTask;
        private bool _isBusy;
        private double _currentPosition;
        #endregion

        #region Public properties
        /// <summary>
        /// Takes the write lock when constructed and releases it on Dispose. It must be disposed on
        /// the thread that created it, since ReaderWriterLockSlim tracks the owning thread.
        /// </summary>
        private class DeviceWriteLock : IDisposable
        {
            private readonly EmulatedMotorController _motorController;
            public DeviceWriteLock(EmulatedMotorController motorController)
            {
                _motorController = motorController;
                _motorController._deviceLock.EnterWriteLock();
            }
            public void Dispose()
            {
                _motorController._deviceLock.ExitWriteLock();
            }
        }

        private class DeviceReadLock : IDisposable
        {
            private readonly EmulatedMotorController _motorController;
            public DeviceReadLock(EmulatedMotorController motorController)
            {
                _motorController = motorController;
                _motorController._deviceLock.EnterReadLock();
            }
            public void Dispose()
            {
                _motorController._deviceLock.ExitReadLock();
            }
        }

        public bool IsBusy
        {
            get
            {
                using var _ = new DeviceReadLock(this);
                _logger.Debug("IsBusy={0}", _isBusy);
                return _isBusy;
            }
            private set
            {
                using var _ = new DeviceWriteLock(this);
                _isBusy = value;
            }
        }

        public double CurrentPosition
        {
            get
            {
                using var _ = new DeviceReadLock(this);
                return _currentPosition;
            }
            private set
            {
                using var _ = new DeviceWriteLock(this);
                _currentPosition = value;
            }
        }
        #endregion

        #region Public methods
        public void Init()
        {
            _logger.Info("Initializing Emulated Controller");
        }

        public void Shutdown()
        {
            _logger.Info("Shutting down Emulated Controller");
        }

        public void Reset()
        {
            _logger.Info("Resetting Emulated Controller");
        }

        public void Dispose()
        {
            Shutdown();
        }

        public void Abort()
        {
            _logger.Info("Aborting Emulated Controller");
        }

        public double GetRealPitch(double pitch)
        {
            return pitch;
        }

        public void ConfigureTrigger(double pitch)
        {
            _logger.Debug("Configure Trigger: pitch={0}", pitch);
        }

        /// <summary>
        /// Reads IsBusy under the read lock and throws while a previous Home or Move task has not
        /// yet cleared the flag.
        /// </summary>
        private void ThrowIfBusy()
        {
            if (IsBusy)
                throw new InvalidOperationException("Axis is already in motion");
        }

        public void Home(double velocity)
        {
            _logger.Debug("Home: velocity={0}", velocity);

            ThrowIfBusy();
            // The write lock is held until this method returns. The task's CurrentPosition and
            // IsBusy setters need the same lock from another thread, so they cannot run before
            // _moveTask has been assigned.
            using var _ = new DeviceWriteLock(this);

            IsBusy = true;
            _moveTask = Task.Run(() =>
            {
                _logger.Debug("Homing...");
                // Homing takes a fixed one second, whatever the velocity.
                Task.Delay(1 * 1000).Wait();
                _isHomed = true;
                CurrentPosition = 0;
                IsBusy = false;
                _logger.Debug("Homed...");
            });
        }

        public void Move(double position, double velocity, double acceleration)
        {
            _logger.Debug("Move: position={0}, velocity={1}, acceleration={2}", position, velocity, acceleration);

            if (!_isHomed)
                throw new InvalidOperationException("Cannot move: axis has not yet been homed");

            ThrowIfBusy();
            using var _ = new DeviceWriteLock(this);

            IsBusy = true;
            _moveTask = Task.Run(() =>
            {
                // Reads CurrentPosition inside the task, so this waits for Move to release its
                // write lock. For example, moving from 0 to 10000 at velocity 5 gives a movetime
                // of 2000, and the delay below is (int)(0.001 * 2000) = 2 ms.
                var movetime = Math.Abs(position - CurrentPosition) / velocity;
                _logger.Debug("Moving (movetime={0})...", movetime);
                Task.Delay((int)(0.001 * movetime)).Wait();
                CurrentPosition = position;
                IsBusy = false;
                _logger.Debug("Moved...");
            });
        }

        /// <summary>
        /// Returns at once when the axis is idle or no motion was ever started; otherwise it waits
        /// up to timeout milliseconds. If the task ended with an exception, Task.Wait throws an
        /// AggregateException.
        /// </summary>
        public void WaitUntilDone(int timeout)
        {
            if (!IsBusy)
                return;

            if (_moveTask == null)
                return;

            _logger.Debug("Waiting until done (TO={0})...", timeout);
            if (!_moveTask.Wait(timeout))
            {
                throw new TimeoutException(
                    $"Motion did not finish within the expected timeout period of {timeout}ms");
            }
            _logger.Debug("Move done");
        }
        #endregion
    }
}
