using ZendeNia.CsInterface.Linux.Framegrabber;
using System;
using System.Runtime.InteropServices;

namespace ZendeNia.CsInterface.FrameGrabber
{
    unsafe public class FrameGrabber : IDisposable
    {
        /// <summary>
        /// Handle for access to framegrabber, used by all subsequent functions
        /// </summary>
        internal Fg_Struct* _fgRef = null;
        private bool _librariesInitialized;
        public FrameGrabber()
        {
            // Library init happens in the constructor, so every instance pairs with one
            // Fg_FreeLibraries in Dispose.
            CheckAndThrowOnError(libfglib5.Fg_InitLibraries(null));
            _librariesInitialized = true;
        }
        ~FrameGrabber()
        {
            Dispose();
        }

        /// <summary>
        /// Release unmanaged resources and perform other cleanup operations before the Framegrabber is reclaimed by garbage collection
        /// </summary>
        public virtual void Dispose()
        {
            // Frees the board handle first and then the libraries, the reverse of the order they
            // were set up.
            lock (this)
            {
                // Free resources if not already done
                if (_fgRef != null)
                {
                    libfglib5.Fg_FreeGrabber(_fgRef);
                    _fgRef = null;
                }
                // Called on the first Dispose after the constructor initialised the libraries,
                // even when Init never ran.
                if (_librariesInitialized)
                {
                    libfglib5.Fg_FreeLibraries();
                    _librariesInitialized = false;
                }
                // Ensure that the destructor is not called twice
                GC.SuppressFinalize(this);
            }
        }

        public static string GetErrorDescription(FgError errorCode)
        {
            var text = libfglib5.getErrorDescription((int)errorCode);
            // The native text is an ANSI C string; it is copied into a managed string, not freed
            // here.
            return Marshal.PtrToStringAnsi(new IntPtr(text));
        }

        /// <summary>
        /// Requests current/last error code.
        /// </summary>
        /// <returns>Error code</returns>
        public FgError GetLastErrorCode()
        {
            return (FgError)libfglib5.Fg_getLastErrorNumber(_fgRef);
        }

        /// <summary>
        /// Requests current/last error description.
        /// </summary>
        /// <returns>Error description</returns>
        public string GetLastErrorDescription()
        {
            var text = libfglib5.Fg_getLastErrorDescription(_fgRef);
            return Marshal.PtrToStringAnsi(new IntPtr(text));
        }

        /// <summary>
        /// Throws an exception including the respective error message.
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <exception cref="System.Exception"></exception>
        private static void ThrowException(FgError errorCode)
        {
            string msgHelp = $"An error has occurred: Error Code = {errorCode}\n";
            msgHelp += $"Error Message: '{GetErrorDescription(errorCode)}'";

            throw new Exception(msgHelp);
        }

        private static void CheckAndThrowOnError(FgError errorCode)
        {
            if (errorCode == FgError.OK)
                return;

            ThrowException(errorCode);
        }

        private static void CheckAndThrowOnError(int errorCode)
        {
            CheckAndThrowOnError((FgError)errorCode);
        }

        /// <summary>
        /// Get information about installed framegrabber
        /// </summary>
        /// <param name="boardIndex"></param>
        /// <returns></returns>
        public static int GetBoardType(int boardIndex)
        {
            return libfglib5.Fg_getBoardType(boardIndex); // PN_MicroEnable5MarathonACL not directly defined in here
        }

        /// <summary>
        /// Initialize access to a frame grabber. We can have a similar function for cameralink frame grabbers.
        /// </summary>
        public void Init(string appletName, int boardIndex, int flags)
        {
            // A null return means the board could not be opened; the native error code is not read
            // here, so the message lists only the inputs. A grabber opened before is freed first.
            if (_fgRef != null)
                libfglib5.Fg_FreeGrabber(_fgRef);
            _fgRef = libfglib5.Fg_InitEx(appletName.ToCharArray(), (uint)boardIndex, flags);
            if (_fgRef == null)
            {
                throw new Exception($"Unable to initialize framegrabber with applet='{appletName}', board index={boardIndex}, flags={flags}");
            }
        }

        /// <summary>
        /// Get serial number of frame grabber
        /// </summary>
        /// <returns></returns>
        public int GetSerialNumber()
        {
            return (int)libfglib5.Fg_getSerialNumber(_fgRef);
        }

        /// <summary>
        /// Get a parameter value of type UInt32
        /// </summary>
        /// <param name="camPort"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public uint GetParameterUInt(CamPort camPort, Parameter parameter)
        {
            unsafe
            {
                uint value;
                // The value is read through a pointer, so the parameter must be one the driver
                // returns as 32 bits.
                CheckAndThrowOnError(libfglib5.Fg_getParameter(_fgRef, (int)parameter, &value, (uint)camPort));
                return value;
            }
        }

        /// <summary>
        /// Get a parameter value of type Int32
        /// </summary>
        /// <param name="camPort"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public int GetParameterInt(CamPort camPort, Parameter parameter)
        {
            // Reinterprets the bits, so values above int.MaxValue come back negative.
            return (int)GetParameterUInt(camPort, parameter);
        }

        /// <summary>
        /// Change a parameter with value type UInt32
        /// </summary>
        /// <param name="camPort"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public void SetParameter(CamPort camPort, Parameter parameter, uint value)
        {
            unsafe
            {
                CheckAndThrowOnError(libfglib5.Fg_setParameter(_fgRef, (int)parameter, &value, (uint)camPort));
            }
        }

        /// <summary>
        /// Change a parameter with value type Int32
        /// </summary>
        /// <param name="camPort"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public void SetParameter(CamPort camPort, Parameter parameter, int value)
        {
            // Negative values are passed as their two's complement bit pattern, for example -1
            // becomes 0xFFFFFFFF.
            SetParameter(camPort, parameter, (uint)value);
        }

        /// <summary>
        /// Request memory for transfer of DMA
        /// </summary>
        /// <param name="bufferSize">Buffer size in [bytes]</param>
        /// <param name="bufferCount">Buffer count</param>
        /// <returns>The DmaMemory object</returns>
        public DmaMemory AllocateMemory(int bufferSize, int bufferCount)
        {
            // The cast through uint turns a negative size into a very large one, for example -1
            // becomes 4294967295 bytes.
            dma_mem* buff = libfglib5.Fg_AllocMemEx(_fgRef, (size_t)(uint)bufferSize, (frameindex_t)bufferCount);
            if (buff == null)
            {
                throw new InsufficientMemoryException($"Frame grabber failed to allocate memory: buffer size={bufferSize}, buffer count={bufferCount}");
            }
            // The returned object holds the grabber handle and is tied to this grabber's lifetime.
            return new DmaMemory(this, _fgRef, buff);
        }

        /// <summary>
        /// Free memory for transfer of DMA, we could replace this with a generic Dispose overload of DmaMemory
        /// </summary>
        /// <param name="dmaMemory"></param>
        public void FreeMemory(DmaMemory dmaMemory)
        {
            dmaMemory.Dispose();
        }

        public void Acquire(CamPort camPort, DmaMemory dmaMemory, AcquisitionMode mode, int pictureCount)
        {
            CheckAndThrowOnError(libfglib5.Fg_AcquireEx(_fgRef, (uint)camPort, (frameindex_t)pictureCount, (int)mode, dmaMemory.DmaHandle));
        }

        public long GetImage(CamPort camPort, DmaMemory dmaMemory, ImageSelector parameter, long pictureNumber, int timeout)
        {
            // convert timeout to seconds for MicroEnable IV
            // libfglib5 function also expects the timeout in seconds
            if (timeout != 0)
                timeout = (timeout / 1000) + 1;

            long buffNumber = (long)libfglib5.Fg_getImageEx(_fgRef, (int)parameter, (frameindex_t)pictureNumber, (uint)camPort, (uint)timeout, dmaMemory.DmaHandle);
            // A non-negative result is the buffer number; a negative one is an error code cast
            // down to int.
            if (buffNumber < 0)
            {
                ThrowException((FgError)(int)buffNumber);
            }

            return buffNumber;
        }

        public System.IntPtr GetImagePointer(CamPort camPort, DmaMemory dmaMemory, long pictureNumber)
        {
            var ptr = libfglib5.Fg_getImagePtrEx(_fgRef, (frameindex_t)pictureNumber, (uint)camPort, dmaMemory.DmaHandle);
            // A null pointer means no image is available for that number and port.
            if (ptr == null)
            {
                throw new ArgumentException($"Frame grabber could obtain image #{pictureNumber} for camera {camPort}");
            }

            return new IntPtr(ptr);
        }

        public void StopAcquisition(CamPort camPort, DmaMemory dmaMemory, AppletCommand command)
        {
            CheckAndThrowOnError(libfglib5.Fg_stopAcquireEx(_fgRef, (uint)camPort, dmaMemory.DmaHandle, (int)command));
        }
    }
}
