/*
 * Declares the P/Invoke entry points into the native libclsersis serial library: listing ports and
 * their identifiers, opening a port with clSerialInit, reading, writing, configuring and flushing
 * it, closing it, and turning error codes into text. The class holds no state. The only thing
 * shared between calls is the void* handle that clSerialInit writes through its void** argument
 * and that the port functions take. Every import sets SetLastError, so the runtime saves the OS
 * error after each call for Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace ZendeNia.CsInterface.Linux.Framegrabber
{
    /// <summary>
    /// The members are static externs, so the class has no instances. Only the imports with pointer
    /// types are marked unsafe and need an unsafe context at the call site.
    /// </summary>
    internal class LibCLSersis
    {
        // Routines to initialize the serial interface
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSerialInit(uint serialIndex, void** serialRefPtr);

        // Core serial communication functions
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSerialRead(void* serialRef, char* buffer, ref uint numBytes, uint serialTimeout);
        /// <summary>
        /// The ref uint size is passed as a pointer, so any value the native side writes back is
        /// visible to the caller after the call.
        /// </summary>
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSerialWrite(void* serialRef, char* buffer, ref uint bufferSize, uint serialTimeout);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe void clSerialClose(void* serialRef);

        // General information about the serial interface
        [DllImport("libclsersis", SetLastError = true)]
        public static extern int clGetManufacturerInfo([Out] char[] manufacturerName, ref uint bufferSize, ref uint version);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern int clGetNumSerialPorts(ref uint numSerialPorts);
        /// <summary>
        /// The [Out] char[] tells the runtime to copy array contents back to the caller after the
        /// call. The buffer size goes by reference alongside it.
        /// </summary>
        [DllImport("libclsersis", SetLastError = true)]
        public static extern int clGetSerialPortIdentifier(uint serialIndex, [Out] char[] portID, ref uint bufferSize);

        // Serial port configuration functions
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clGetNumBytesAvail(void* serialRef, ref uint numBytes);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clFlushPort(void* serialRef);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clGetSupportedBaudRates(void* serialRef, ref uint baudRates);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSetBaudRate(void* serialRef, uint baudRate);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSetParity(void* serialRef, uint parityOn);
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSetPortFeature(void* serialRef, uint feature, uint value);
        /// <summary>
        /// This call takes two raw handles, where the other port calls take one.
        /// </summary>
        [DllImport("libclsersis", SetLastError = true)]
        public static extern unsafe int clSetFlowControlMode(void* serialRef, void* secondRef, uint flowControl);

        // Error handling function
        [DllImport("libclsersis", SetLastError = true)]
        public static extern int clGetErrorText(int errorCode, [Out] char[] errorText, ref uint errorTextSize);

    }
}
