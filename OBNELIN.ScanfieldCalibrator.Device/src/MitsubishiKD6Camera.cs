/*
 * Drives a contact image sensor module over a Camera Link serial port. Init opens the port at
 * 19200 baud and then writes a fixed series of registers. Each register write goes through
 * Transmit, which sends a frame built in the shared _buffer and waits for the camera to echo it
 * back, retrying on timeout. CheckPresence sends two status requests and maps the replies to
 * module 309 or 617, stored in _detectedModelID, which AvailableCamPorts reads. Because every
 * command builds its frame and reads its reply in the single _buffer, one command must finish
 * before the next starts.
 */
using System;
using System.Linq;
using System.Threading;
using NLog;
using ZendeNia.CsInterface.CameraLink;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public sealed class MitsubishiKD6Camera : ICamera
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly CLSerial _clSerial = new CLSerial();
        /// <summary>
        /// Ten bytes fits the largest frame, the two-byte register write. Replies are read into the
        /// same array from index 0, so they overwrite the request.
        /// </summary>
        private readonly byte[] _buffer = new byte[10];
        /// <summary>
        /// Stays 0 until CheckPresence finds a module, and Shutdown sets it back to 0.
        /// </summary>
        private int _detectedModelID;
        private bool _interpolationEnabled;

        /// <summary>
        /// Only module 617 reports two ports; 309 and the undetected state (0) report one.
        /// </summary>
        public int AvailableCamPorts => _detectedModelID == 617 ? 2 : 1;

        /// <summary>
        /// This is 7296 pixels, or 7320 when the last EnableInterpolation call passed true.
        /// </summary>
        public int MaximumWidthPerCamPort => 7296 + (_interpolationEnabled ? 24 : 0);

        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>
        /// Opens the port only if it was closed, and closes it again only in that case, so a port
        /// the caller already opened stays open.
        /// </summary>
        public void CheckPresence(int serialIndex, int modelID)
        {
            bool alreadyOpen = _clSerial.IsOpen();
            if (!alreadyOpen)
            {
                _clSerial.Open(serialIndex);
            }

            // Bit 0 is set when the 0x73 status reply is 1, and bit 1 when the 0x83 reply is 1.
            // Any other reply value, such as 0 or 2, leaves that bit clear.
            int detectModuleIdMask = 0;

            try
            {
                // Try reading status of module 2
                detectModuleIdMask |= ReadStatus(0x73) == 1 ? 1 : 0;
                Thread.Sleep(10);

                // Try reading status of module 3
                detectModuleIdMask |= ReadStatus(0x83) == 1 ? 2 : 0;
                Thread.Sleep(10);
            }
            finally
            {
                if (!alreadyOpen)
                {
                    _clSerial.Close();
                }
            }

            // Determine module ID based on bit mask
            if (detectModuleIdMask == 0)
            {
                throw new Exception($"Expected CIS module 'KD6R{modelID}AX', but could not detect any module");
            }

            int moduleId;
            // Example: both replies are 1, so the mask is 3 and the module is 617. If only the
            // second reply is 1, the mask is 2, which matches no case and throws.
            switch (detectModuleIdMask)
            {
                case 1:
                    moduleId = 309;
                    break;
                case 3:
                    moduleId = 617;
                    break;
                default:
                    throw new Exception($"Failed to successfully determine the installed module ID (detected FPGAs = {detectModuleIdMask})");
            }

            // The field is set before the comparison, so after a mismatch the real module stays
            // recorded and AvailableCamPorts follows it.
            _detectedModelID = moduleId;
            _logger.Info($"Detected CIS module 'KD6R{_detectedModelID}AX'");

            // The detected module ID does not match the configured module ID
            if (_detectedModelID != modelID)
            {
                throw new Exception($"Expected CIS module 'KD6R{modelID}AX', but detected CIS module 'KD6R{_detectedModelID}AX'");
            }
        }

        /// <summary>
        /// Baud rate and parity must be set before Open. Init never calls CheckPresence, so
        /// _detectedModelID keeps whatever value it had before.
        /// </summary>
        public void Init()
        {
            int serialIndex = 0;
            _logger.Info($"Initializing camera's serial port @ index={serialIndex}");

            _clSerial.Baudrate = CLBaudrate.BR_19200;
            _clSerial.Parity = 0;
            _clSerial.Open(serialIndex);

            ActivateExternalSync();
            ActivateRgbBaseConfiguration();
            DeactivatePGA();
            EnableInterpolation(true);
            EnableLineAdjustment(true, false);
            EnableDarkCorrection(true);
            EnableWhiteCorrection(true);
            EnableGammaCorrection(false);
            EnableIllumination(true);
            // 37.5 * 0.5 * 16 + 0.5 = 300.5, and the cast to ushort truncates this to 300.
            SetIllumination(0.5);
            SetResolution(600);
        }

        public void Shutdown()
        {
            _logger.Info("Shutting down camera");
            _clSerial.Close();
            _detectedModelID = 0;
        }

        public void Reset()
        {
            // The module is not detected again, so the detected model is kept across the shutdown.
            int detectedModelID = _detectedModelID;
            Shutdown();
            Init();
            // Restored only after Init returns; if Init throws, the field stays 0 from Shutdown.
            _detectedModelID = detectedModelID;
        }

        /// <summary>
        /// Reads exactly count bytes into _buffer, starting at index 0, and loops over partial
        /// reads under one 1200 ms deadline. Both running out of time and the driver's ERR_TIMEOUT
        /// become TimeoutException, which is the only error Transmit retries. Other
        /// CLSerialExceptions pass through unchanged.
        /// </summary>
        private void Receive(int count, string info)
        {
            const int TimeoutMs = 1200;

            int received = 0;
            try
            {
                var start = DateTime.Now;
                while (received < count)
                {
                    // Each Read gets only the time still left. For example, after 700 ms the next
                    // read may wait at most 500 ms.
                    int remainingTimeout = TimeoutMs - (int)(DateTime.Now.Subtract(start).TotalMilliseconds);
                    if (remainingTimeout <= 0)
                    {
                        throw new TimeoutException($"Failed to {info}: Expected to read {count} bytes from camera link, but only {received} were received within the timeout limit of {TimeoutMs}ms");
                    }

                    _clSerial.ReadTimeout = remainingTimeout;
                    int bytesToGo = count - received;
                    // The offset advances by what each Read returns, so count must not exceed the
                    // 10-byte buffer.
                    received += _clSerial.Read(_buffer, received, bytesToGo);
                }
            }
            catch (CLSerialException ex)
            {
                if (ex.ErrorCode == CLError.ERR_TIMEOUT)
                {
                    throw new TimeoutException($"Failed to {info}: Expected to read {count} bytes from camera link, but only {received} were received within the timeout limit of {TimeoutMs}ms");
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Runs in finally, so the debug log shows the bytes that did arrive even when the
                // read fails.
                if (_logger.IsDebugEnabled)
                {
                    string line = string.Join(" ", _buffer.Take(received).Select(n => n.ToString("X02")));
                    _logger.Debug("RxD: " + line);
                }
            }
        }

        /// <summary>
        /// Sends the first count bytes of _buffer and expects the same number of bytes echoed back;
        /// the echoed bytes are not compared with what was sent. Up to three attempts are made, and
        /// only TimeoutException is retried, so a short write throws at once.
        /// </summary>
        private void Transmit(int count, string info)
        {
            int maxAttempts = 3;
            int attempt = 1;
            bool success = false;
            while (!success)
            {
                try
                {
                    if (_logger.IsDebugEnabled)
                    {
                        string line = string.Join(" ", _buffer.Take(count).Select(n => n.ToString("X02")));
                        _logger.Debug("TxD: " + line);
                    }

                    _clSerial.WriteTimeout = 1500;
                    int sent = _clSerial.Write(_buffer, 0, count);
                    if (count != sent)
                    {
                        throw new Exception($"Failed to {info}: Expected to transmit {count} bytes, but only {sent} were sent");
                    }

                    Receive(count, "receive confirmation (echo)");
                    success = true;
                }
                catch (TimeoutException e)
                {
                    // Attempts 1 and 2 log "Retrying" and sleep. Attempt 3 logs "Giving up" and
                    // rethrows the timeout.
                    string msg = "Transmit failed: " + (attempt == maxAttempts ? "Giving up" : "Retrying");
                    _logger.Error(msg, e);
                    if (attempt == maxAttempts)
                    {
                        throw;
                    }
                    else
                    {
                        // A quick'n'dirty attempt to re-sync communication
                        Thread.Sleep(100);
                    }

                }
                attempt++;
            }
        }

        /// <summary>
        /// Two tries in all. Any exception from the first try is logged as a warning and retried;
        /// one from the second try is rethrown.
        /// </summary>
        private byte ReadStatus(byte command)
        {
            int attempt = 2;
            // The decrement happens before the test, so the body runs with attempt 1 and then 0.
            // Since a failure at 0 rethrows, the loop can only end by returning or throwing.
            while ((attempt = attempt - 1) >= 0)
            {
                try
                {
                    // Command to read the module's status
                    _buffer[0] = 0x1B;
                    _buffer[1] = command;
                    _buffer[2] = 0x0;
                    _buffer[3] = 0x2;
                    _buffer[4] = 0x5;
                    _buffer[5] = 0xFF;

                    Transmit(6, "request status");
                    // The echo from Transmit has already been read. This reply overwrites
                    // _buffer[0] with the single status byte that is returned.
                    Receive(1, "receive status");
                    // Return first data byte
                    return _buffer[0];
                }
                catch (Exception e)
                {
                    if (attempt == 0)
                    {
                        // Giving up: re-throw fatal exception
                        throw;
                    }
                    _logger.Warn("Error occurred when reading status: " + e.Message);
                    _logger.Warn($"Retrying to read status: {attempt} attempt(s) remaining");
                }
            }

            // We should never ever be here.
            throw new InvalidOperationException("Unexpected part of program");
        }

        /// <summary>
        /// The address is sent high byte first in bytes 5 and 6. The count reply bytes end up in
        /// _buffer[0] to _buffer[count-1].
        /// </summary>
        private void ReadFromRegister(byte command, ushort address, int count)
        {
            // Command to read from register
            _buffer[0] = 0x1B;
            _buffer[1] = command;
            _buffer[2] = 0x0;
            _buffer[3] = (byte)(3 + count);
            _buffer[4] = 0x3;
            _buffer[5] = (byte)(address >> 8);
            _buffer[6] = (byte)(address & 0xFF);
            _buffer[7] = 0xFF;

            Transmit(8, "request data from register");
            Receive(count, "receive data from register");
        }

        private void WriteToRegister(byte command, ushort address, byte value)
        {
            // Command to write 1 byte to register
            _buffer[0] = 0x1B;
            _buffer[1] = command;
            _buffer[2] = 0x0;
            _buffer[3] = 0x4;
            _buffer[4] = 0x2;
            _buffer[5] = (byte)(address >> 8);
            _buffer[6] = (byte)(address & 0xFF);
            _buffer[7] = value;
            _buffer[8] = 0xFF;

            Transmit(9, "write to register");
        }

        /// <summary>
        /// The address is high byte first, but the value is low byte first. Example: 300 (0x012C)
        /// is sent as byte 7 = 0x2C and byte 8 = 0x01.
        /// </summary>
        private void WriteToRegister(byte command, ushort address, ushort value)
        {
            // Command to write 2 bytes to register
            _buffer[0] = 0x1B;
            _buffer[1] = command;
            _buffer[2] = 0x0;
            _buffer[3] = 0x5;
            _buffer[4] = 0x2;
            _buffer[5] = (byte)(address >> 8);
            _buffer[6] = (byte)(address & 0xFF);
            _buffer[7] = (byte)(value & 0xFF);
            _buffer[8] = (byte)(value >> 8);
            _buffer[9] = 0xFF;

            Transmit(10, "write to register");
        }

        private void ActivateExternalSync()
        {
            // Copy Line input is block 0, register 0x1A0
            WriteToRegister(0xB2, 0x1A0, 0x1);
        }

        private void ActivateRgbBaseConfiguration()
        {
            // In case of RGB, CIS module always uses base configuration. This is outlined in register 0x120, which is "Image Data (Data Stream 1) Size"
            // We need to ensure the configuration for the the register is 0, which "changes with LineSyncIn" when set to 0.
            WriteToRegister(0xB2, 0x120, 0x0);
        }

        private void DeactivatePGA()
        {
            // Deactivate pre amplification
            bool status = false;
            // status is fixed at false, so this always writes 0.
            WriteToRegister(0xA2, 0x17C, (byte)(status ? 1 : 0));
        }

        private void EnableDarkCorrection(bool enable)
        {
            WriteToRegister(0xA2, 0x175, enable ? (byte)7 : (byte)0);
        }

        private void EnableWhiteCorrection(bool enable)
        {
            WriteToRegister(0xA2, 0x196, enable ? (byte)7 : (byte)0);
        }

        private void EnableInterpolation(bool enable)
        {
            WriteToRegister(0xB2, 0x132, (byte)(enable ? 1 : 0));
            // Set only after the write returns, so a failed write leaves MaximumWidthPerCamPort
            // unchanged.
            _interpolationEnabled = enable;
        }

        private void EnableLineAdjustment(bool enable, bool redIsLeading)
        {
            // The enable flag is inverted: enabling clears bit 2, and disabling sets it (value 4).
            // redIsLeading sets bit 0. Init passes (true, false), which writes 0.
            byte data = enable ? (byte)0 : (byte)(1 << 2);
            data |= (byte)(redIsLeading ? 1 : 0);
            WriteToRegister(0xA2, 0x1C7, data);
        }
        private void EnableGammaCorrection(bool enable)
        {
            WriteToRegister(0xB2, 0x160, (byte)(enable ? 1 : 0));
        }

        public void EnableIllumination(bool enable)
        {
            WriteToRegister(0xA2, 0x10B, enable ? (byte)0x14 : (byte)0x00);
        }

        /// <summary>
        /// The factor is scaled by 37.5 * 16 = 600 and rounded half up. For example, 1.0 gives 600
        /// and 0.5 gives 300. The same value goes to registers 0x10E and 0x112.
        /// </summary>
        public void SetIllumination(double factor)
        {
            // Illumination Level (max. 600mA): 37.500mA * X * 16
            // Highest setting for leading color (i.e. R): Min: 2581 (609mA) - Max: 40923 (599,99mA)
            // Highest setting for following colors (i.e. G and B): Min: 2580 (608,76mA) - Max: 40907 (599,76mA)
            // The light is probably pulsed, hence the illumination must not be set too high. 
            ushort illumination = (ushort)(37.5 * factor * 16 + 0.5);
            WriteToRegister(0xA2, 0x10E, illumination);
            WriteToRegister(0xA2, 0x112, illumination);
            // The literal 0 binds to the byte overload, so unlike the two writes before it, this
            // is a one-byte write.
            WriteToRegister(0xA2, 0x13C, 0);
        }

        public void SetResolution(double dpi)
        {
            // The cast truncates dpi. So 600.9 is accepted as 600, while 149.9 becomes 149 and is
            // rejected.
            switch ((int)dpi)
            {
                case 150:
                    WriteToRegister(0xB2, 0x124, 0x2);
                    break;
                case 300:
                    WriteToRegister(0xB2, 0x124, 0x1);
                    break;
                case 600:
                    WriteToRegister(0xB2, 0x124, 0x0);
                    break;
                default:
                    throw new ArgumentException($"Cannot set resolution to {dpi}dpi: only 150, 300 and 600 are supported");
            }
        }
    }
}
