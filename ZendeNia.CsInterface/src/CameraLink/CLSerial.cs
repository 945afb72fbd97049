using ZendeNia.CsInterface.Linux.Framegrabber;
using System;

namespace ZendeNia.CsInterface.CameraLink
{
    /// <summary>
    /// Wraps one serial port handle; Open must succeed before any other call, since the remaining
    /// methods pass the stored handle to the native calls as is.
    /// </summary>
    unsafe public class CLSerial : IDisposable
    {
        /// <summary>
        /// Provide/set the baud rate
        /// 
        /// Set the CLBaudrate value to something
        /// from CLBaudrate enumeration.
        /// 
        /// Valid options are:
        /// BR_9600
        /// BR_19200
        /// BR_38400
        /// BR_57600
        /// BR_115200
        /// BR_230400
        /// BR_460800
        /// BR_921600
        /// </summary>
        public CLBaudrate Baudrate { get; set; } = CLBaudrate.BR_19200;

        /// <summary>
        /// Provide/set the serial read timeout in ms
        /// </summary>
        public int ReadTimeout { get; set; } = 1500;

        /// <summary>
        /// Provide/set the serial write timeout in ms
        /// </summary>
        public int WriteTimeout { get; set; } = 1500;

        /// <summary>
        /// Provide/set the parity
        /// </summary>
        public int Parity { get; set; } = 0;

        // private unsafe void * instances
        private void* _serialRef = null;

        public CLSerial() { }
        ~CLSerial()
        {
            // Runs Dispose from the finalizer so a port that was never closed is still released.
            Dispose();
        }

        /// <summary>
        /// Release unmanaged resources and perform other cleanup operations before the CLSerial is reclaimed by garbage collection
        /// </summary>
        public virtual void Dispose()
        {
            // The lock keeps a concurrent Dispose from closing the same handle twice; clearing the
            // field after the close makes later calls no-ops.
            lock (this)
            {
                // Free resources if not already done
                if (_serialRef != null)
                {
                    LibCLSersis.clSerialClose(_serialRef);
                    _serialRef = null;
                }
                // Ensure that the destructor is not called twice
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Get a text description from a CLError code
        /// </summary>
        /// <param name="errorCode">The error code to look up description for</param>
        /// <returns>The error code description, even when the error code is invalid</returns>
        private static string GetErrorText(CLError errorCode)
        {
            // First call with a null buffer only asks for the text length; the second fills a
            // buffer of exactly that size.
            uint txtLen = 0;
            LibCLSersis.clGetErrorText((int)errorCode, null, ref txtLen);
            char[] buffer = new char[txtLen];
            LibCLSersis.clGetErrorText((int)errorCode, buffer, ref txtLen);
            // The string holds every char of the buffer, so any terminator the native call writes
            // stays in the message.
            return new string(buffer);
        }

        /// <summary>
        /// Translate a CLError error code and throw it as a CLSerialException
        /// </summary>
        /// <param name="errorCode"></param>
        /// <exception cref="CLSerialException"></exception>
        private static void ThrowException(CLError errorCode)
        {
            string msgHelp = $"An error has occurred: Error Code = {errorCode}\n";
            msgHelp += $"Error Message: '{GetErrorText(errorCode)}'";

            // The message carries both the enum name and the native text, and the code is kept on
            // the exception for callers that branch on it.
            throw new CLSerialException(errorCode, msgHelp);
        }

        /// <summary>
        /// Perform an error check on the passed in error code and throw the error on any bad return value
        /// </summary>
        /// <param name="errorCode">The error code to test</param>
        private static void CheckAndThrowOnError(CLError errorCode)
        {
            // OK and ERR_NO_ERR share the value 0, so either counts as success.
            if (errorCode == CLError.OK)
                return;

            ThrowException(errorCode);
        }

        /// <summary>
        /// Perform an error check on the passed in error code and throw the error on any bad return value
        /// </summary>
        /// <param name="errorCode">The error code to test</param>
        private static void CheckAndThrowOnError(int errorCode)
        {
            CheckAndThrowOnError((CLError)errorCode);
        }

        /// <summary>
        /// The handle is stored before baud rate and parity are set, so a failure there still
        /// leaves the port open and Close or Dispose must release it.
        /// </summary>
        public void Open(int serialIndex)
        {
            void* serialRef;
            // A port opened before is closed first, so its handle is not lost.
            Close();
            CheckAndThrowOnError(LibCLSersis.clSerialInit((uint)serialIndex, &serialRef));
            _serialRef = serialRef;
            // Baudrate and Parity are read here, so set them before calling Open; later changes
            // need SetBaudRate or SetBaudParity.
            CheckAndThrowOnError(LibCLSersis.clSetBaudRate(_serialRef, (uint)Baudrate));
            CheckAndThrowOnError(LibCLSersis.clSetParity(_serialRef, (uint)Parity));
        }

        public void Close()
        {
            if (_serialRef != null)
            {
                LibCLSersis.clSerialClose(_serialRef);
                _serialRef = null;
            }
        }

        public bool IsOpen()
        {
            return _serialRef != null;
        }
        
        public void SetBaudRate()
        {
            CheckAndThrowOnError(LibCLSersis.clSetBaudRate(_serialRef, (uint)Baudrate));
        }

        public void SetBaudParity()
        {
            CheckAndThrowOnError(LibCLSersis.clSetParity(_serialRef, (uint)Parity));
        }

        public void FlushPort()
        {
            CheckAndThrowOnError(LibCLSersis.clFlushPort(_serialRef));
        }

        public int Read(byte[] buffer, int index, int count)
        {
            // Checks only the upper end; a negative index or count is left to the array indexer.
            if (index + count > buffer.Length)
                throw new ArgumentException($"Cannot read: buffer has length {buffer.Length}, which not enough space to read {count} bytes into index {index}");

            // Passed by reference: the native call replaces the requested count with the number of
            // bytes actually read.
            uint actualReadCount = (uint)count;

            // Pins the array so the garbage collector cannot move it while native code writes into
            // it.
            fixed (byte* byteRef = &buffer[index])
            {
                CheckAndThrowOnError(LibCLSersis.clSerialRead(_serialRef, (char*)byteRef, ref actualReadCount, (uint)ReadTimeout));
                return (int)actualReadCount;
            }
        }

        public int Write(byte[] buffer, int index, int count)
        {
            // Checks only the upper end, as Read does.
            if (index + count > buffer.Length)
                throw new ArgumentException($"Cannot write: buffer has length {buffer.Length}, which is not enough to write {count} bytes from index {index}");

            uint bytesToWrite = (uint)count;

            fixed (byte* byteRef = &buffer[index])
            {
                // On return bytesToWrite holds the number of bytes the native call reports as
                // written, which the method returns.
                CheckAndThrowOnError(LibCLSersis.clSerialWrite(_serialRef, (char*)byteRef, ref bytesToWrite, (uint)WriteTimeout));
                return (int)bytesToWrite;
            }
        }
    }

    /// <summary>
    /// An exception class for CL_SERIAL_API Frame Grabber errors
    /// </summary>
    public class CLSerialException : Exception
    {
        /// <summary>
        /// Provides the CLSerial error code that caused this exception to occur
        /// </summary>
        public CLError ErrorCode { get; private set; }

        /// <summary>
        /// Construct the CLSerialException with the given ErrorCode
        /// </summary>
        /// <param name="errorCode">The CLSerial error code that generated the exception</param>
        public CLSerialException(CLError errorCode) : base()
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Construct the CLSerialException with the given ErrorCode
        /// </summary>
        /// <param name="errorCode">The CLSerial error code that generated the exception</param>
        /// <param name="message">The Exception message that should be logged or displayed to the user</param>
        public CLSerialException(CLError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Construct the CLSerialException with the given ErrorCode
        /// </summary>
        /// <param name="errorCode">The CLSerial error code that generated the exception</param>
        /// <param name="message">The Exception message that should be logged or displayed to the user</param>
        /// <param name="innerException">Another exception that is the result of this exception</param>
        public CLSerialException(CLError errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
