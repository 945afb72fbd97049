/*
 * Captures one frame at a time from a camera on one or two ports of frame grabber board 0 and
 * stitches the per-port tiles into a single grey or colour SfcBitmap. Init must run after Camera
 * is set; it loads an applet chosen by the port count and sets up triggering. RequestImage splits
 * the configured region across the ports, allocates DMA buffers for each port and starts
 * streaming, keeping per-port state in _acqItems. FetchImage reads the newest frame from each port
 * and converts it; its finally block stops acquisition and frees the buffers, so each frame needs
 * a fresh RequestImage. Shutdown, Dispose and Reset all tear down through the same
 * StopAcquisition.
 */
using System.Runtime.InteropServices;
using NLog;
using ZendeNia.CsInterface.FrameGrabber;

namespace OBNELIN.ScanfieldCalibrator.Device;

// ReSharper disable once InconsistentNaming
public sealed class SisoMicroEnableFrameGrabber : IFrameGrabber
{
    /// <summary>
    /// One entry per port with an active acquisition, in port order (index 0 is port A); Width is
    /// that port's share of the region and sets both the line length and the tile placement when
    /// fetching.
    /// </summary>
    private class AcqItem
    {
        public DmaMemory DmaMemory { get; set; }
        public int Width { get; set; }
    }

    private static readonly Logger            _logger   = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// A non-empty list means an acquisition is in progress: RequestImage refuses to start while it
    /// holds entries, and StopAcquisition empties it.
    /// </summary>
    private readonly        List<AcqItem>     _acqItems = new List<AcqItem>();
    /// <summary>
    /// Null before Init and after Shutdown; Init rejects a second call while it is set.
    /// </summary>
    private                 ZendeNia.CsInterface.FrameGrabber.FrameGrabber _fg;

    /// <summary>
    /// Must be assigned before Init; supplies the port count and the maximum width per port that
    /// drive applet choice and region splitting.
    /// </summary>
    public ICamera Camera { get; set; }

    public FrameGrabberConfig FrameGrabberConfig { get; private set; } = new FrameGrabberConfig();

    public void Dispose()
    {
        Shutdown();
    }

    public void Init()
    {
        _logger.Info( "Initializing frame grabber" );

        if( Camera == null )
        {
            throw new InvalidOperationException( "Cannot initialize frame grabber: camera is not yet instantiated" );
        }

        if( _fg != null )
        {
            throw new InvalidOperationException( "Cannot initialize frame grabber: already initialized" );
        }

        _fg = new ZendeNia.CsInterface.FrameGrabber.FrameGrabber();

        var boardIndex = 0;
        var boardType  = ZendeNia.CsInterface.FrameGrabber.FrameGrabber.GetBoardType( boardIndex );
        _logger.Info( $"Detected frame grabber (@ board={boardIndex}): board type={boardType} (0x{boardType:X08})" );

        const int modelID = 617;
        Camera.CheckPresence( boardIndex, modelID );

        string applet;
        // Only 1 or 2 ports are accepted; any other count throws after _fg has been assigned, so
        // Shutdown is needed before Init can be retried.
        switch( Camera.AvailableCamPorts )
        {
            case 1:
            {
                applet = "Acq_SingleBaseLineRGB";

                break;
            }

            case 2:
            {
                applet = "Acq_DualBaseLineRGB";

                break;
            }

            default:
            {
                throw new NotSupportedException( $"Cannot initialize frame grabber: {Camera.AvailableCamPorts} number of camera ports is not supported" );
            }
        }

        _logger.Debug( $"Initializing frame grabber (@ board={boardIndex}) with applet: '{applet}'" );
        _fg.Init( applet, boardIndex, 0 );
        var boardSerial = _fg.GetSerialNumber();

        ConfigureTrigger();

        _logger.Info( $"Successfully initialized frame grabber (@ board={boardIndex}): board type={boardType}, SN={boardSerial} (0x{boardSerial:X08})" );
    }

    public void Shutdown()
    {
        _logger.Info( "Shutting down frame grabber" );

        // Runs before the grabber is disposed because StopAcquisition calls through _fg to stop
        // ports and free their memory.
        StopAcquisition();

        _fg?.Dispose();
        _fg = null;
    }

    private void StopAcquisition()
    {
        // Walks from the last entry down so RemoveAt never shifts an entry still to be visited; an
        // empty list skips the loop entirely.
        var camIndex = _acqItems.Count;

        while( ( --camIndex ) >= 0 )
        {
            _logger.Debug( $"Stopping acquisition: Cam={camIndex}" );
            var camPort   = (CamPort)( (int)CamPort.A + camIndex );
            var dmaMemory = _acqItems[ camIndex ].DmaMemory;
            _fg.StopAcquisition( camPort, dmaMemory, AppletCommand.Abort );
            _fg.FreeMemory( dmaMemory );
            _acqItems.RemoveAt( camIndex );
        }
    }

    public void Reset()
    {
        StopAcquisition();
    }

    private void ConfigureTrigger()
    {
        const int CPF_TRGOUT_STANDART = 0x00;

        // Every available port gets the same three settings, with the constants passed through
        // unchanged.
        for( var camIndex = 0; camIndex < Camera.AvailableCamPorts; ++camIndex )
        {
            var camPort = (CamPort)( (int)CamPort.A + camIndex );
            _fg.SetParameter( camPort, Parameter.CPF_FLAG, 0x10 );
            _fg.SetParameter( camPort, Parameter.CPF_BASIC_DOUTSET, CPF_TRGOUT_STANDART );
            _fg.SetParameter( camPort, Parameter.TRIGGER_MODE, 0x02 );
        }

        // Bit 8 of port A's digital input word is logged as the trigger input, e.g. 0x100 logs
        // TrgIn=1.
        var camInputs = _fg.GetParameterUInt( CamPort.A, Parameter.CPF_BASIC_DIN );
        _logger.Debug( $"Dig Inputs: {camInputs} (TrgIn={( camInputs >> 8 ) & 0x01})" );
    }

    private void AdjustConfig()
    {
        // board operation: OffsetX must be a multiple of 8 (pixel)

        // round down to multiple of 8
        var offsetX = FrameGrabberConfig.OffsetX >> 3;
        // Example: OffsetX 13 gives 13 >> 3 = 1, then 1 << 3 = 8; a multiple of 8 is unchanged.
        FrameGrabberConfig.OffsetX = offsetX << 3;

        // round up to multiple of 8
        var width = FrameGrabberConfig.Width + 7 >> 3;
        // Addition binds tighter than the shift, so this is (Width + 7) >> 3: Width 13 gives 20 >>
        // 3 = 2, stored as 16.
        FrameGrabberConfig.Width = width << 3;
    }

    public void RequestImage()
    {
        _logger.Debug( "Prepare acquisition" );

        if( _acqItems.Count > 0 )
        {
            throw new InvalidOperationException( "Cannot prepare for an image acquisition: an acquisition is already in progress" );
        }

        // Rewrites FrameGrabberConfig in place, so later fetches use the rounded width.
        AdjustConfig();

        var widthAccumulator = 0;

        var camWidths = new List<int>();

        // Stops once the port widths add up to Width or the ports run out. Example with 2048 per
        // port, OffsetX 1024, Width 2048: port A gets offset 1024 and width 1024, port B gets
        // offset 0 and the remaining 1024.
        for( var camIndex = 0; camIndex < Camera.AvailableCamPorts && widthAccumulator < FrameGrabberConfig.Width; ++camIndex )
        {
            var camPort      = (CamPort)( (int)CamPort.A + camIndex );
            // The global offset minus the columns covered by earlier ports, clamped to the range 0
            // through the port's maximum width.
            var camOffsetX   = Math.Max( FrameGrabberConfig.OffsetX - ( camIndex * Camera.MaximumWidthPerCamPort ), 0 );
            camOffsetX = Math.Min( camOffsetX, Camera.MaximumWidthPerCamPort );
            var camWidth = Math.Min( FrameGrabberConfig.Width - widthAccumulator, Camera.MaximumWidthPerCamPort - camOffsetX );
            camWidths.Add( camWidth );
            widthAccumulator += camWidth;

            _logger.Debug( $"Cam={camIndex}, Offset={camOffsetX} / {FrameGrabberConfig.OffsetY}, Size={camWidth} / {FrameGrabberConfig.Height}" );

            _fg.SetParameter( camPort, Parameter.ROI_OFFSET_X, camOffsetX );
            _fg.SetParameter( camPort, Parameter.ROI_OFFSET_Y, FrameGrabberConfig.OffsetY );
            _fg.SetParameter( camPort, Parameter.ROI_WIDTH, camWidth );
            _fg.SetParameter( camPort, Parameter.ROI_HEIGHT, FrameGrabberConfig.Height );
        }

        // Can be fewer than the available ports when the first ports already cover the width.
        var camCount = camWidths.Count;
        try
        {
            const int camBytesPerPixel = 3;
            const int dmaBufferCount   = 2;

            for( var camIndex = 0; camIndex < camCount; ++camIndex )
            {
                const int dmaBytesPerPixel = 2;
                var bufferSize = camWidths[ camIndex ] * FrameGrabberConfig.Height * camBytesPerPixel * dmaBytesPerPixel;
                // Rounds up to the next multiple of 8 strictly above the size: 1001 becomes 1008,
                // and 1008 becomes 1016.
                bufferSize = ( ( bufferSize + 8 ) / 8 ) * 8;

                _logger.Debug( $"Trying to allocate mem: Cam={camIndex}, buffer size={bufferSize}, buffer count={dmaBufferCount}" );
                var dmaMemory = _fg.AllocateMemory( bufferSize, dmaBufferCount );
                _acqItems.Add( new AcqItem { DmaMemory = dmaMemory, Width = camWidths[ camIndex ] } );
            }

            // Streaming starts only after every port has its memory, so an allocation failure
            // leaves no port acquiring.
            for( var camIndex = 0; camIndex < camCount; ++camIndex )
            {
                const int firstImageNumber = 1;

                var camPort = (CamPort)( (int)CamPort.A + camIndex );
                _fg.Acquire( camPort, _acqItems[ camIndex ].DmaMemory, AcquisitionMode.ContinuousStream, firstImageNumber );
            }
        }
        catch( Exception )
        {
            // Frees whatever was allocated so far and empties _acqItems, so a later RequestImage
            // is not rejected as already in progress.
            StopAcquisition();

            throw;
        }
    }

    private SfcBitmap FetchGrayImage( int timeout )
    {
        var image = new SfcBitmap( FrameGrabberConfig.Width, FrameGrabberConfig.Height, 1 );

        _logger.Info( $"FrameGrabberConfig {FrameGrabberConfig.Width} {FrameGrabberConfig.Height}" );

        for( var camIndex = 0; camIndex < _acqItems.Count; ++camIndex )
        {
            var camPort   = (CamPort)( (int)CamPort.A + camIndex );
            var dmaMemory = _acqItems[ camIndex ].DmaMemory;
            var camWidth = _acqItems[ camIndex ].Width;

            const ImageSelector planeIndex = ImageSelector.GrayOrRed;

            const int newestImageIndex = 0;

            // Index 0 asks for the newest frame, waiting up to timeout; the returned buffer index
            // locates that frame's memory.
            var sourceIndex = _fg.GetImage( camPort, dmaMemory, planeIndex, newestImageIndex, timeout );
            var sourcePointer = _fg.GetImagePointer( camPort, dmaMemory, sourceIndex );

            // Source rows are read as packed 3-byte pixels, with the pointer advanced by exactly
            // one row each time.
            var bytesPerSourceLine = camWidth * _fgBytesPerPixel;
            var sourceLine = new byte[bytesPerSourceLine];

            for( var y = 0; y < FrameGrabberConfig.Height; ++y ) 
            {
                Marshal.Copy( sourcePointer, sourceLine, 0, bytesPerSourceLine );
                // Destination row stride is the image width, and port B's tile sits beside port A's
                // by column offset camIndex * (width of port A).
                var destinationIndex = ( camIndex * _acqItems[ 0 ].Width ) + ( y * image.Width );
                
                for( var x = 0; x < bytesPerSourceLine; x += 3 )
                {
                    // Bytes are taken as blue, green, red, weighted by the standard luma factors:
                    // B=10, G=20, R=30 gives 21.85, which is stored as 22 after adding 0.5 and
                    // truncating.
                    var value = ( 0.299 * sourceLine[ x + 2 ] ) + ( 0.587 * sourceLine[ x + 1 ] ) + ( 0.114 * sourceLine[ x ] );
                    image.Data[ destinationIndex++ ] = (byte)( value + 0.5 );
                }

                sourcePointer += bytesPerSourceLine;
            }
        }

        return image;
    }

    private SfcBitmap FetchColorImage( int timeout )
    {
        var image = new SfcBitmap(FrameGrabberConfig.Width, FrameGrabberConfig.Height, 3);

        for( var camIndex = 0; camIndex < _acqItems.Count; ++camIndex )
        {
            var camPort   = (CamPort)( (int)CamPort.A + camIndex );
            var dmaMemory = _acqItems[ camIndex ].DmaMemory;
            var camWidth    = _acqItems[ camIndex ].Width;

            const ImageSelector planeIndex = ImageSelector.GrayOrRed;

            const int newestImageIndex = 0;

            var sourceIndex   = _fg.GetImage( camPort, dmaMemory, planeIndex, newestImageIndex, timeout );
            var sourcePointer = _fg.GetImagePointer( camPort, dmaMemory, sourceIndex );

            var  bytesPerSourceLine = camWidth * _fgBytesPerPixel;
            var sourceLine = new byte[ bytesPerSourceLine ];

            for( var y = 0; y < FrameGrabberConfig.Height; ++y )
            {
                Marshal.Copy( sourcePointer, sourceLine, 0, bytesPerSourceLine );
                // Same tiling as the grey path, measured in bytes.
                var destinationIndex = ( ( camIndex * _acqItems[ 0 ].Width ) + ( y * image.Width ) ) * image.BytesPerPixel;

                for( var x = 0; x < bytesPerSourceLine; x += 3 )
                {
                    // Reverses each source triple so the destination holds red, green, blue.
                    image.Data[ destinationIndex++ ] = sourceLine[ x + 2 ];
                    image.Data[ destinationIndex++ ] = sourceLine[ x + 1 ];
                    image.Data[ destinationIndex++ ] = sourceLine[ x ];
                }

                sourcePointer += bytesPerSourceLine;
            }
        }

        return image;
    }


    private const int _fgBytesPerPixel = 3;

    public SfcBitmap FetchImage( int timeout )
    {
        // The grey or colour choice comes from the global SFC acquisition settings, not from
        // FrameGrabberConfig.
        _logger.Info( "Fetch image: timeout={0} W={1} H={2} Color={3}", timeout, FrameGrabberConfig.Width, FrameGrabberConfig.Height, SFC.Instance.Imager.AcquisitionConfig.ColorImage );

        try
        {
            if( SFC.Instance.Imager.AcquisitionConfig.ColorImage )
            {
                return FetchColorImage( timeout );
            }

            return FetchGrayImage( timeout );
        }
        catch( Exception ex )
        {
            _logger.Error( ex.ToString() );

            throw;
        }
        finally
        {
            // Runs on success and on failure, ending the acquisition and freeing the DMA buffers,
            // so RequestImage must be called again before the next fetch.
            StopAcquisition();
        }
    }
}
