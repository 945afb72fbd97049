/*
 * Declares the P/Invoke entry points into the native libfglib5 frame grabber library. They cover
 * library setup and teardown, opening a board, DMA buffers, parameters, acquisition and image
 * retrieval, error text, board and applet details, events, triggers and shading. Most calls take
 * the Fg_Struct* handle returned by the Fg_Init family. The buffer calls also share dma_mem*
 * handles from Fg_AllocMemEx or Fg_AllocMemHead, so these two pointers tie the calls together. The
 * class keeps no state, and the runtime frees none of these native pointers; the Free, Del,
 * unregister and stop imports are the way back. Every import sets SetLastError, so the runtime
 * records the OS error after each call.
 */
using System;
using System.Runtime.InteropServices;
using ZendeNia.CsInterface.FrameGrabber;

namespace ZendeNia.CsInterface.Linux.Framegrabber
{
    /// <summary>
    /// The class is internal and static-only. Any import with a pointer in its signature is unsafe,
    /// so callers need an unsafe context and must pin managed data with fixed for the length of the
    /// call.
    /// </summary>
    internal class libfglib5
    {
        // Initialization functions
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_InitLibraries(char* sisoDir);

        /// <summary>
        /// sisoDir and id are raw char pointers passed unchanged. Any managed text behind them must
        /// stay pinned during the call and be laid out as the native side reads it.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_InitLibrariesEx(char* sisoDir, uint flags, char* id, uint timeout);

        /// <summary>
        /// This import and the two below it have no pointer types, so they are declared without
        /// unsafe and can be called from ordinary code.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern void Fg_AbortInitLibraries();

        [DllImport("libfglib5", SetLastError = true)]
        public static extern void Fg_InitLibrariesStartNextSlave();

        [DllImport("libfglib5", SetLastError = true)]
        public static extern void Fg_FreeLibraries();

        /// <summary>
        /// Path is a caller-owned buffer and Size its capacity, passed by value, so the caller
        /// allocates and pins the buffer before calling.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_findApplet(uint BoardIndex, char* Path, uint Size);

        // Frame grabber control functions

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_Init(char* FileName, uint BoardIndex);

        /// <summary>
        /// Like Fg_Init, this returns the raw Fg_Struct* handle most imports below take first.
        /// Nothing here checks or wraps it, so the caller has to test the result before passing it
        /// on.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_InitConfig(char* Config_Name, uint BoardIndex);

        /// <summary>
        /// Unlike its siblings, FileName is a managed char[] that the runtime marshals itself, so
        /// the call site needs no fixed block for it.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_InitEx(char[] FileName, uint BoardIndex, int flags);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_InitConfigEx(char* Config_Name, uint BoardIndex, int flags);

        /// <summary>
        /// Takes the Fg_Struct* handle from the Fg_Init family. The runtime does not track that
        /// pointer, so the handle stays alive until this call is made.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_FreeGrabber(Fg_Struct* Fg);

        /// <summary>
        /// Fg_AllocMem returns an untyped void* and names the buffer set by DmaIndex, which is what
        /// Fg_FreeMem takes. The Ex variant returns a dma_mem* handle instead.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_AllocMem(Fg_Struct* Fg, size_t Size, frameindex_t BufCnt, uint DmaIndex);

        /// <summary>
        /// size_t and frameindex_t go by value in their C# layout, so their sizes must match the
        /// native types or later arguments shift.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe dma_mem* Fg_AllocMemEx(Fg_Struct* Fg, size_t Size, frameindex_t BufCnt);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_FreeMem(Fg_Struct* Fg, uint DmaIndex);

        /// <summary>
        /// Takes the dma_mem* handle type returned by Fg_AllocMemEx.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_FreeMemEx(Fg_Struct* Fg, dma_mem* mem);

        /// <summary>
        /// Fg_AllocMemHead returns a dma_mem* handle with no buffers given; Fg_AddMem and Fg_DelMem
        /// then attach and detach caller buffers on it by bufferIndex.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe dma_mem* Fg_AllocMemHead(Fg_Struct* Fg, size_t Size, frameindex_t BufCnt);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_FreeMemHead(Fg_Struct* Fg, dma_mem* memHandle);

        /// <summary>
        /// pBuffer is raw caller memory. If it is managed, it must stay pinned as long as the
        /// native side may use it, which can outlast a fixed block around this call.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_AddMem(Fg_Struct* Fg, void* pBuffer, size_t Size, frameindex_t bufferIndex, dma_mem* memHandle);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_DelMem(Fg_Struct* Fg, dma_mem* memHandle, frameindex_t bufferIndex);

        /// <summary>
        /// Returns an untyped void*, the same pointer type Fg_NumaFreeDmaBuffer takes back.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_NumaAllocDmaBuffer(Fg_Struct* Fg, size_t Size);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_NumaFreeDmaBuffer(Fg_Struct* Fg, void* Buffer);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_NumaPinThread(Fg_Struct* Fg);

        // Parameter configuration function

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getNrOfParameter(Fg_Struct* Fg);

        /// <summary>
        /// Parameters are reached by position, within the count from Fg_getNrOfParameter, or by int
        /// id. This call and Fg_getParameterName take the position.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterId(Fg_Struct* fg, int index);

        /// <summary>
        /// The char* results here and in the other name, version and description getters point into
        /// native memory. The runtime neither copies nor frees them.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getParameterName(Fg_Struct* fg, int index);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterIdByName(Fg_Struct* fg, char* name);

        /// <summary>
        /// Unlike the lookups above, this one takes a uint id and a dma index instead of a list
        /// position.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getParameterNameById(Fg_Struct* fg, uint id, uint dma);

        /// <summary>
        /// Value is untyped, so the caller must point it at a variable of the exact size and type
        /// the parameter uses; nothing here checks it. The WithType variants add an FgParamTypes
        /// value.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setParameter(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setParameterWithType(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex, FgParamTypes type);

        /// <summary>
        /// Same shape as Fg_setParameter, but the result is written through Value, so the target
        /// must be writable and pinned.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameter(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterWithType(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex, FgParamTypes type);

        /// <summary>
        /// Mirrors the argument list of Fg_getParameterWithType, including the type selector.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_freeParameterStringWithType(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex, FgParamTypes type);

        /// <summary>
        /// Adds a dma_mem* handle and an image number, so the read refers to one buffer in a memory
        /// set.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterEx(Fg_Struct* Fg, int Parameter, void* Value, uint DmaIndex, dma_mem* pMem, frameindex_t ImgNr);

        /// <summary>
        /// infoBufferSize is passed by pointer so the native side can read the capacity and write a
        /// size back, using the C# size_t layout.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterInfoXML(Fg_Struct* Fg, int port, char* infoBuffer, size_t* infoBufferSize);

        /// <summary>
        /// Takes and returns plain ints, so it needs no unsafe context.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern int Fg_getBitsPerPixel(int format);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_saveConfig(Fg_Struct* Fg, char* Filename);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_saveFieldParameterToFile(Fg_Struct* Fg, int Parameter, uint DmaIndex, char* FileName);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_loadConfig(Fg_Struct* Fg, char* Filename);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_loadFieldParameterFromFile(Fg_Struct* Fg, int Parameter, uint DmaIndex, char* FileName);


        // Interfering with acquisition

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_Acquire(Fg_Struct* Fg, uint DmaIndex, frameindex_t PicCount);

        /// <summary>
        /// Takes the same Fg and DmaIndex pair as Fg_Acquire. The Ex pair below adds a dma_mem*
        /// handle and an nFlag.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_stopAcquire(Fg_Struct* Fg, uint DmaIndex);

        /// <summary>
        /// The blocking forms take a starting PicNr and an int Timeout, while Fg_getLastPicNumber
        /// takes only the DmaIndex. All return a frameindex_t.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getLastPicNumberBlocking(Fg_Struct* Fg, frameindex_t PicNr, uint DmaIndex, int Timeout);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getLastPicNumber(Fg_Struct* Fg, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getLastPicNumberBlockingEx(Fg_Struct* Fg, frameindex_t PicNr, uint DmaIndex, int Timeout, dma_mem* pMem);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getLastPicNumberEx(Fg_Struct* Fg, uint DmaIndex, dma_mem* pMem);

        /// <summary>
        /// Returns a raw void* into the buffer for PicNr. The runtime does not track it, so reads
        /// through it depend on that buffer still being allocated.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_getImagePtr(Fg_Struct* Fg, frameindex_t PicNr, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_getImagePtrEx(Fg_Struct* Fg, frameindex_t PicNr, uint DmaIndex, dma_mem* pMem);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_AcquireEx(Fg_Struct* Fg, uint DmaIndex, frameindex_t PicCount, int nFlag, dma_mem* memHandle);

        /// <summary>
        /// startImage and PicCount use frameindex_t like the acquisition calls, with an nFlag and
        /// DmaIndex. The Ex form below adds a dma_mem* handle.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_sendImage(Fg_Struct* Fg, frameindex_t startImage, frameindex_t PicCount, int nFlag, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_sendImageEx(Fg_Struct* Fg, frameindex_t startImage, frameindex_t PicCount, int nFlag, uint DmaIndex, dma_mem* memHandle);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_stopAcquireEx(Fg_Struct* Fg, uint DmaIndex, dma_mem* memHandle, int nFlag);

        /// <summary>
        /// Timeout is a uint here, whereas the blocking picture-number calls take an int Timeout.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getImage(Fg_Struct* Fg, int Param, frameindex_t PicNr, uint DmaIndex, uint Timeout);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getImageEx(Fg_Struct* Fg, int Param, frameindex_t PicNr, uint DmaIndex, uint Timeout, dma_mem* pMem);

        /// <summary>
        /// FgApcControl goes by pointer. If it carries a managed delegate, that delegate must stay
        /// referenced while registered, or the collector can reclaim it.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_registerApcHandler(Fg_Struct* Fg, uint DmaIndex, FgApcControl* control, FgApcControlFlags flags);


        // Information about the acquisition process

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getLastErrorNumber(Fg_Struct* Fg);

        /// <summary>
        /// getErrorDescription and getLastErrorNumber at the end take no handle, unlike their Fg_
        /// counterparts that read the error state of one Fg_Struct*.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* getErrorDescription(int ErrorNumber);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getLastErrorDescription(Fg_Struct* Fg);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getErrorDescription(Fg_Struct* Fg, int ErrorNumber);


        // Miscellaneous functions

        [DllImport("libfglib5", SetLastError = true)]
        public static extern int Fg_getBoardType(int BoardIndex);

        /// <summary>
        /// UseShortName is an int rather than a bool, so no bool marshalling conversion applies.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getBoardNameByType(int BoardType, int UseShortName);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe uint Fg_getSerialNumber(Fg_Struct* Fg);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getSWVersion();

        /// <summary>
        /// AppletId is an int selector passed alongside the handle. The returned version text stays
        /// in native memory.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getAppletVersion(Fg_Struct* Fg, int AppletId);

        /**
          * @deprecated ignored has no function
          */
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getAppletId(Fg_Struct* Fg, char* ignored);

        /// <summary>
        /// bufLen is an int* here, but a uint* in Fg_getSystemInformation. The native side can read
        /// the buffer capacity from it and write back through it.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterProperty(Fg_Struct* Fg, int parameterId, FgProperty propertyId, void* buffer, int* bufLen);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getParameterPropertyEx(Fg_Struct* Fg, int parameterId, FgProperty propertyId, int DmaIndex, void* buffer, int* bufLen);

        /// <summary>
        /// The selector, property id and param1 choose what is queried. The answer lands in the
        /// caller's buffer, sized through bufLen.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getSystemInformation(Fg_Struct* Fg, Fg_Info_Selector selector, FgProperty propertyId, int param1, void* buffer, uint* bufLen);

        /// <summary>
        /// The read and write imports share one signature: buffer receives data for reads and
        /// supplies it for writes, over size units starting at offs.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_readUserDataArea(Fg_Struct* Fg, int boardId, uint offs, uint size, void* buffer);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_writeUserDataArea(Fg_Struct* Fg, int boardId, uint offs, uint size, void* buffer);

        /// <summary>
        /// Status reads return a frameindex_t value, while Fg_setStatus and Fg_setStatusEx return
        /// an int.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getStatus(Fg_Struct* Fg, int Param, frameindex_t Data, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe frameindex_t Fg_getStatusEx(Fg_Struct* Fg, int Param, frameindex_t Data, uint DmaIndex, dma_mem* pMem);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setStatus(Fg_Struct* Fg, int Param, frameindex_t Data, uint DmaIndex);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setStatusEx(Fg_Struct* Fg, int Param, frameindex_t Data, uint DmaIndex, dma_mem* pMem);


        // Applet Iterator Api - Overview Api
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getAppletIterator(int boardIndex, FgAppletIteratorSource src, void** iter, int flags);

        /// <summary>
        /// Fg_getAppletIterator writes an opaque void* through its void** argument. That pointer is
        /// what this and the three item lookups below take.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_freeAppletIterator(void* iter);

        /// <summary>
        /// Items come back as untyped void*, the handle type the two applet property getters
        /// accept.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_getAppletIteratorItem(void* iter, int index);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_findAppletIteratorItem(void* iter, char* path);

        /// <summary>
        /// numItems is an int* the native side can write through, so it must point at a live,
        /// pinned int.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe void* Fg_addAppletIteratorItem(void* iter, char* path, int* numItems);


        // Applet Iterator API - Applet Attribute Api
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe long Fg_getAppletIntProperty(void* item, FgAppletIntProperty property);

        /// <summary>
        /// Unlike Fg_getAppletIntProperty, which returns a 64-bit C# long, this returns a char*
        /// into native memory.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getAppletStringProperty(void* item, FgAppletStringProperty property);


        // Event API
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe ulong Fg_getEventMask(Fg_Struct* Fg, char* name);

        /// <summary>
        /// Events are chosen by a 64-bit ulong mask, which Fg_getEventMask returns for a name. The
        /// other event imports take that mask.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getEventPayload(Fg_Struct* Fg, ulong mask);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe char* Fg_getEventName(Fg_Struct* Fg, ulong mask);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_getEventCount(Fg_Struct* Fg);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_activateEvents(Fg_Struct* Fg, ulong mask, uint enable);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_clearEvents(Fg_Struct* Fg, ulong mask);

        /// <summary>
        /// The ulong result is a mask, and info is written through a raw pointer that must stay
        /// valid for the call.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe ulong Fg_eventWait(Fg_Struct* Fg, ulong mask, uint timeout, uint flags, fg_event_info* info);

        /// <summary>
        /// If handler points at a marshalled managed delegate, that delegate must stay referenced
        /// as long as the callback is registered.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_registerEventCallback(Fg_Struct* Fg, ulong mask, void* handler, fg_event_data* data, uint flags, fg_event_info* info);


        // Async Notifications
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_registerAsyncNotifyCallback(Fg_Struct* Fg, void* handler, void* context);

        /// <summary>
        /// Takes the same handler and context shape as the register call above, both as raw
        /// pointers.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_unregisterAsyncNotifyCallback(Fg_Struct* Fg, void* handler, void* context);

        /// <summary>
        /// The notification and the two values pl and ph each go as 64-bit ulong.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_resetAsyncNotify(Fg_Struct* Fg, ulong notification, ulong pl, ulong ph);


        // External trigger
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setExsync(Fg_Struct* Fg, int Flag, uint CamPort);


        // Flash trigger
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_setFlash(Fg_Struct* Fg, int Flag, uint CamPort);


        // Software trigger
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_sendSoftwareTrigger(Fg_Struct* Fg, uint CamPort);

        /// <summary>
        /// Adds a Triggers value to the plain software trigger call for the same CamPort.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_sendSoftwareTriggerEx(Fg_Struct* Fg, uint CamPort, uint Triggers);


        // FPGA Shading
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe ShadingMaster* Fg_AllocShading(Fg_Struct* Fg, int set, uint CamPort);

        /// <summary>
        /// Takes the ShadingMaster* returned by Fg_AllocShading. Every Shad_ import below takes
        /// both it and the Fg_Struct* handle.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Fg_FreeShading(Fg_Struct* Fg, ShadingMaster* sh);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_GetAccess(Fg_Struct* Fg, ShadingMaster* sh);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_FreeAccess(Fg_Struct* Fg, ShadingMaster* sh);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_GetMaxLine(Fg_Struct* Fg, ShadingMaster* sh);

        /// <summary>
        /// x and channel select the entry, and the correction goes as a 32-bit float. The fixed
        /// pattern noise call instead takes an int on flag.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_SetSubValueLine(Fg_Struct* Fg, ShadingMaster* sh, int x, int channel, float sub);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_SetMultValueLine(Fg_Struct* Fg, ShadingMaster* sh, int x, int channel, float mult);

        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_SetFixedPatternNoiseLine(Fg_Struct* Fg, ShadingMaster* sh, int x, int channel, int on);

        /// <summary>
        /// Line is passed as an int alongside the same two handles as the Shad_Set calls.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe int Shad_WriteActLine(Fg_Struct* Fg, ShadingMaster* sh, int Line);

        // Legacy
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_InitHandle(char* appletName, VAdevice* hwhandle, fpga_design* deshandle);

        /// <summary>
        /// Same as Fg_InitHandle, with an int isSlave flag added; both return a raw Fg_Struct* like
        /// the Fg_Init family.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe Fg_Struct* Fg_InitHandleSlaveAware(char* appletName, VAdevice* hwhandle, fpga_design* deshandle, int isSlave);


        // Legacy API
        [DllImport("libfglib5", SetLastError = true)]
        public static extern unsafe RegisterInfo* Fg_getParameterInfo(Fg_Struct* Fg, uint CamPort);

        /// <summary>
        /// Takes no handle and no pointers, so it needs no unsafe context. Its result is separate
        /// from the error that SetLastError makes the runtime save.
        /// </summary>
        [DllImport("libfglib5", SetLastError = true)]
        public static extern int getLastErrorNumber();
    }
}
