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
        private readonly FrameGrabber _frameGrabber;
        private readonly Fg_Struct* _fgRef;

        internal dma_mem* DmaHandle;

        internal DmaMemory(FrameGrabber frameGrabber, Fg_Struct* fg, dma_mem* dmaHandle)
        {
            _frameGrabber = frameGrabber;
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
                // Frees through the stored grabber handle only while the grabber still holds it;
                // once the grabber was released (e.g. finalized first), the handle is gone.
                if (_frameGrabber._fgRef == _fgRef)
                    libfglib5.Fg_FreeMemEx(_fgRef, DmaHandle);
                DmaHandle = null;
            }
            // Ensure that the destructor is not called twice
            GC.SuppressFinalize(this);
        }
    }
}
