using ZendeNia.CsInterface.Linux.Framegrabber;
using System;

namespace ZendeNia.CsInterface.FrameGrabber
{
    /// <summary>
    /// Owns one DMA buffer set; it needs the grabber handle it was allocated with, so dispose it
    /// before the FrameGrabber.
    /// </summary>
    public unsafe class DmaMemory : IDisposable
    {
        private readonly Fg_Struct* _fgRef;

        internal dma_mem* DmaHandle;

        internal DmaMemory(Fg_Struct* fg, dma_mem* dmaHandle)
        {
            _fgRef = fg;
            DmaHandle = dmaHandle;
        }
        ~DmaMemory()
        {
            // Finalizer frees the buffer if Dispose was never called.
            Dispose();
        }

        public void Dispose()
        {
            // Free resources if not already done
            if (DmaHandle != null)
            {
                // Frees through the stored grabber handle, so the grabber must not be released
                // first.
                libfg5lib.Fg_FreeMemEx(_fgRef, DmaHandle);
                DmaHandle = null;
            }
            // Ensure that the destructor is not called twice
            GC.SuppressFinalize(this);
        }
    }
}
