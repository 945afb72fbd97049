/**
 * This file was generated automatically.
 * Created: 10/19/2021 10:52:01 AM
 *
 * Parameters definition file
 *
**/

using System;

namespace ZendeNia.CsInterface.FrameGrabber
{
    /// <summary>
    /// Each member is a numeric parameter identifier sent to the frame-grabber layer, so a value
    /// must never be renumbered. Many names deliberately share a value; for such aliases ToString
    /// and Enum.GetName return only one of the names, and two aliases cannot both appear as case
    /// labels in one switch.
    /// </summary>
    public enum Parameter {
        REVNR      =   99,  /*<? Hardware and firmware version number */
        WIDTH      =  100,  /*<? Image width  in pixel */
        HEIGHT     =  200,  /*<? Image height in pixel */ 
        MAXWIDTH   = 6100,  /*<? Max. image width  in pixel */
        MAXHEIGHT  = 6200,  /*<? Max. image height in pixel */
        ACTIVEPORT = 6300,  /*<? number of camports, that must be served */
        XOFFSET    =  300,  /*<? horizontal image offset in pixel*/
        YOFFSET    =  400,  /*<? vertical image offset in Pixel */
        XSHIFT     =  500,  /*<? shift value for imagetransfer (Lynx legacy)*/
        TIMEOUT    =  600,  /*<? observation time for camera actions in milliseconds */
        APC_STOP_TIMEOUT =  601,  /*<? timeout for camera startup in ms */
        STOP_TIMEOUT     =  602,  /*<? timeout for stopping the transfer from cameras in ms */
        /// <summary>
        /// The value packs two codes: one choice sits in the hundreds and the endianness choice
        /// sits in the lower decimal digits, so both must be combined into one number before
        /// writing.
        /// </summary>
        FORMAT      = 700,  /*<? Format of DMA Transfer 101=PACK16, 102=PACK16EXT, lower 10: 101=LittleEndian, 102=BigEndian */
        CAMSUBTYP   =  80,  /*<? TwoTap,  RGBLinescan...*/
        FRAMESPERSEC=  90,  /*<? framerate of camera in Hz*/
        MAXFRAMESPERSEC=  91, /*<? Maximum framerate in Hz*/
        MINFRAMESPERSEC=  92, /*<? Minimum framerate in Hz*/
        LINESPERSEC =  95,  /*<? linerate of camera in lines/s*/
        /// <summary>
        /// Unit is one tick of a 40 MHz clock, so 40000 ticks give a 1 ms period (1000 lines/s).
        /// LINEPERIODE below is an alias for the same identifier.
        /// </summary>
        LINEPERIOD  =  96,  /*<? period between two trigger pulses in 1/40MHz */
        LINEPERIODE  =  96,  /*<? period between two trigger pulses in 1/40MHz */
        /// <summary>
        /// Unit is 1/20.8333e6 s, so about 20833 units give 1 ms of exposure.
        /// </summary>
        EXPOSURE    = 10020,   /*<? exposuretime in 1/20.8333e6 sec units on iPORT */
        LINEEXPOSURE= 10030,   /*<? linesensor exposure time in us*/
        /// <summary>
        /// HDSYNC, PRESCALER and LINETRIGGER all share 10050, so the board sees one identifier and
        /// the value written is interpreted by whichever meaning the firmware assigns to it.
        /// </summary>
        HDSYNC      = 10050,   /*<? sync HD-signal on / off  */
        PRESCALER   = 10050,   /*<? prescaler for trigger input 1, 2, 4, 8 */
        LINETRIGGER = 10050,   /*<? synthesized trigger sources and trigger output select for iPORT */
        RS232PARON  = 10060,   /*<? on (1) / off (0) heartbeat 2 per sec for IB, 128 bytes per sec for LM*/
        /// <summary>
        /// 200351 is also SYSTEMMONITOR_CHANNEL_VOLTAGE, so reading or writing either name
        /// addresses the same identifier.
        /// </summary>
        MTU_SIZE    = 200351, /*<? MTU size in Byte of the Ethernet transmission packets */        
        PIXELDEPTH  = 4000,  /*<? 8, 16 bit */
        BITALIGNMENT=4010,  /*<? 0=MSB, 1=LSB */
        LINEALIGNMENT=4020,  /*<? 0=left , 1=right */
        COLOR_SELECT=4030,  /*<? 0=ALL, 1=RED, 2=GREEN, 3=BLUE*/
        /// <summary>
        /// 200350 is also SYSTEMMONITOR_CHANNEL_CURRENT; both names resolve to one identifier.
        /// </summary>
        SWAP_CHANNELS=200350, /*<? 0=no swap, 1=RBG to RGB, 2=BGR to RGB, 3=RGB to BGR*/
        CAMBITWIDTH =5000,  /*<? camera pixel resolution in bit */
        CAMBITSHIFT =5010,  /*<? number of bits to right-shift pixel value */
        CAMERA_WIDTH=110133, /*< [Camera] [R] [d] Width of Payload from Camera*/

        /// <summary>
        /// SHIFTCAMDATARIGHT and ROTATECAMDATA are aliases of 5020.
        /// </summary>
        SHIFTCAMDATARIGHT=  5020,  /*<? dont use anymore*/
        ROTATECAMDATA    =  5020,  /*<? dont use anymore*/
        USEDVAL          =  5025,  /*<? number of bits in file template to use: combination of 8, 10, 12 bt*/
        SWAPENDIAN       =  5028,  /*<? if true, swap endian of 16 bit pixels*/
        MASKCAMDATA =  5030,  /*<? dont use anymore*/
        ADDOFFSET   =  5035,  /*<? dont use anymore*/           

        DROPPEDIMAGEES = 5040,  /*<? receiving data currently in discard mode  */
        SENSORREADOUT=  5050,  /*<? sensor readout mode 1=1TAP, 2=2TAPS, 3=4TAPS, 4=6Taps */ 
        SENSORREADOUT_TAPS=  5051,  /*<? sensor taps count */
        SENSORREADOUT_DIREC=  5052,  /*<? sensor readout direction: 0=right2left, 1=left2right */

        TRIGGERMODE     = 8100,  /*<? nomin, linein, framein, softw, sync*/
        LINETRIGGERMODE = 8102,  /*<? short cut for line trigger mode*/
        IMGTRIGGERMODE  = 8104,  /*<? short cut for image trigger mode*/
        IMGTRIGGERON    = 8106,  /*<? set image_trigger_mode on(1) or off(0)*/
        /// <summary>
        /// Same value as TRIGGERIN_SRC, so both names select the same setting.
        /// </summary>
        TRIGGERINSRC     = 8110,   /*<? select camera trigger input source, short cut to TRIGGERIN_SRC  */
        LINETRIGGERINSRC = 8112,   /*<? select src for line trigger*/
        IMGTRIGGERINSRC  = 8113,   /*<? select src for image trigger*/
        LINETRIGGERINPOLARITY = 8115,  /*<? select polarity for line trigger*/
        /// <summary>
        /// IMGTRIGGERINPOLARITY, TRIGGERINPOLARITY and TRIGGERIN_POLARITY all share 8116; values
        /// are meant to follow the Polarity enum, 0 for high active and 1 for low active.
        /// </summary>
        IMGTRIGGERINPOLARITY = 8116,   /*<? select polarity for image trigger*/
        TRIGGERINPOLARITY = 8116,   /*<? select polarity of cameratrigger */
        IMGTRIGGERGATEDELAY = 8118,  /*<? Image Trigger Delay*/

        USEROUT         = 8120,  /*<? set user out open-collector output, 8 bits, not for XC_LIGHT */

        EXSYNCINVERT  =  8200,  /*<? if non-zero sync pulse is inverted. only LynxE,F*/
        EXSYNCON      =  8300,  /*<? sync output on / off => function disables until next frame_start  only LynxE,F*/
        EXSYNCDELAY   =  8400,  /*<? as expression of milliseconds after cam_start  only LynxE,F*/
        EXSYNCPOLARITY = 8420,  /*<? 0 = high active, 1 = low active */
        DEADTIME       = 8450,  /*<? Dead time between images (given in microsec.) */
        DEADTIME_OFFSET= 8460,  /*<? DEADTIME need to be decreased by this value to get minimum imgtrigger delay */
        BGRRGBORDER   =  8500,  /*<? order of the color component for jai 3 sensor cameras */

        FLASHON         = 8600,  /*<? Flash to be switched on during integration time / line*/

        SENDSOFTWARETRIGGER=8800,  /*<? trigger the camera through the IO-DMA */
        SETSOFTWARETRIGGER=8801,  /*<? trigger the camera through the MEM-DMA */
        SOFTWARETRIGGER_QUEUE_FILLLEVEL=8802, /*<[1=QueuedCommandplatform] Fill level of trigger queue in case of soft triggering, for SapperE only */
        LINETRIGGERDELAY= 8900,  /*<? Line Trigger Delay*/
        LIMIT_TRIGGER_PULSES = 8950, /*<? limit incoming pulses, NOTE: this will reserve a timer which is needed for the exposure function*/


        TRIGGERMASTERSYNC=  9000,  /*<? Enable (1) / Disable (0) PortA/B trigger cross synchronization*/

        SHAFTENCODERINSRC     = 9100, /*<? src for shaft encoder input trigger*/
        SHAFTENCODERON     = 9110, /*<? shaft encoder on / off, supported only for Graphic Plattform*/
        SHAFTENCODERLEADING   = 9120, /*<? leading edge (0) or trailing edge (1) input */
        SHAFTENCODER_COMPCOUNTER = 9125, /*<? compensation counter increments for every additional line to transfer */
        RGB_MAP_RED         = 9200, /*<? index for reading color 3x8bit, Graphic platform only*/
        RGB_MAP_GREEN       = 9210, /*<? index for reading color 3x8bit, Graphic platform only*/
        RGB_MAP_BLUE        = 9220, /*<? index for reading color 3x8bit, Graphic platform only*/

        /// <summary>
        /// Status codes 0 to 3 are read back; 0 means the camera is ready.
        /// </summary>
        CAMSTATUS        = 2000,  /*<? resulting Camera Status:0=ready, 1=LineErr, 2=NoTrigger, 3=NoSignal*/
        CAMSTATUS_EXTENDED=2050,  /*<? resulting Camera Status Plus Trigger Loss*/
        TWOCAMMODEL   =  2100,  /*<? 0: single cam, 1: two cams*/

        PORT            = 3000,  /*<? DMA Port (0 or 1) Lynx E: 0=IO, 1=MEM Lynx G: 0=TriggerIn, 1=TriggerOut, All other Module: port number 0 or 1 to be selected, if not defined by the dma=a/b in the CSil ini-file*/
        NR_OF_DMAS = 3050, /*<? number of DMAs in the firmware*/
        TURBO_DMA_MODE  = 3051, /*<? turbo dma mode*/
        NR_OF_CAMS = 3060,       /*<? number of application cameras (1 / 2 / 3)*/
        NR_OF_PROCESSES= 3070,
        DMA_PORT = 3080,
        DMA_STARTED= 3081,
        CAM_PORT         = 3090,  /*<? number of cam port, that must be served */
        RESET_GIGE_PORT_0= 3100,  /*<? Reset the PHY on port A, and tap port 2 */
        RESET_GIGE_PORT_1= 3101,  /*<? Reset the PHY on port B, and tap port 3 */
        RESET_GIGE_PORT_2= 3102,  /*<? Reset the PHY on port 1, and tap port 4 */
        RESET_GIGE_PORT_3= 3103,  /*<? Reset the PHY on port 2, and tap port 5 */
        TRANSFER_LEN= 	5210,  /*<? mapped DMA buffer in bytes*/

        /// <summary>
        /// STROBEPULSEDELAY shares 8700 with FLASHDELAY further down, so they are one identifier.
        /// </summary>
        STROBEPULSEDELAY   = 8700,  /*<? Strobe Pulse Delay*/
        STROBEPULSEREDUCE  = 8710,  /*<? Pulse width reduce for strobe pulse  */
        STROBEPULSESRCSEL  = 8720,  /*<? Source for pulse - line or image (=frame) trigger  */
        STROBEPULSEINVERT  = 8730,  /*<? Pulse polarity: 0=high-active,1=low-active*/
        FLASHTIME          = 8740,  /*<? pulse time in us*/
        FLASHTIME_SYNC     = 8750,  /*<? pulse time in us*/

        CAMERA_LINK_CAMTYPE   = 11011, /* <camlink>Camera type :0=std,1=10tap8bit,2=10tap10bit,3=10tap12bit,4=5tap8bit,5=5tap10bit*/
        /// <summary>
        /// All six camera-type names below map to 11011 and are interchangeable.
        /// </summary>
        CAMERA_LINK_CAMTYP   = 11011, /* <camlink>Camera type :0=std,1=10tap8bit,2=10tap10bit,3=10tap12bit,4=5tap8bit,5=5tap10bit*/
        CL_CAMTYP       = 11011,
        CAMTYP          = 11011,
        GBE_CAMTYPE          = 11011,
        GBE_CAMTYP          = 11011,

        CAMERA_LINK_CORE_RESET   = 11012,  /* <camlink>Reset Camera Link FPGA=Pull up clk and serial lines to reset Camera*/
        CAMERA_LINK_PIXEL_CLOCK  = 11013,  /* <camlink>Pixel clock in ns*/
        CAMERA_LINK_PIXEL_CLOCK_X = 11014, /*<camlink> Pixel clock in ns used for x */
        CAMERA_LINK_PIXEL_CLOCK_Y = 11015, /*<camlink> Pixel clock in ns used for y */
        CAMERA_LINK_PIXEL_CLOCK_Z = 11016, /*<camlink> Pixel clock in ns used for z */
        LOOKUPTABLE     = 12000,    /*<? 0= none or linear,1=table*/
        LUT_FILE  = 12010,    /*<? lut file to upload*/
        LUT_SAVE_LOAD_FILE = 12020,    /*<? upload / download lut-file*/
        LUT_ENABLE = 12030,  /*<? lut enable flag */

        KNEE_LUT = 12100,       /*<? 0 = linear, 1 = table*/
        KNEE_LUT_FILE = 12110, /*<? file name for knee lut */
        KNEE_LUT_SAVE_LOAD_FILE=12120,  /*<? 1 = upload table, 2 = download table, 3 = linearize */
        KNEE_LUT_MODE = 12130, /*<? 1 = 10to16bit, 2 = 12to14bit, 3 = 12to16bit, */
        KNEE_LUT_ACCESS = 12140, /*<? 1 = parameter, 2 = file*/


        /// <summary>
        /// The raw integer is divided by 1000, so writing 1500 gives a scale p of 1.5 in p * x + a.
        /// </summary>
        KNEE_LUT_SCALE = 12101, /*<? scale p * x + a, p = value/1000 (value is INT) */
        KNEE_LUT_OFFSET =12102, /*<? offset a */
        KNEE_LUT_GAMMA = 12103, /*<? gamma function as bits*/
        KNEE_LUT_INVERT= 12104, /*<? 1 = invert before applying other settings, 2 = invert after applying other settings */

        MEDIAN=           12200,  /*<? index for median filter*/

        TWOD_SHADINGPARAMETER = 12500, /*<? obsolete, use LINESHADINGPARAMETER*/

        /// <summary>
        /// The read value is divided by 4096, so 4096 means a factor of 1.0 and 6144 means 1.5; the
        /// same scaling applies to blue and green.
        /// </summary>
        SCALINGFACTOR_RED    =13000,   /*<? white Balance param for FrameGrabberC, read value / 4096 */
        SCALINGFACTOR_BLUE   =13010,   /*<? white Balance param for FrameGrabberC, read value / 4096 */
        BAYERINIT            =13020,   /*<? Parameter for Debayering Routine of FrameGrabberC */
        SCALINGFACTOR_GREEN  =13030,   /*<? white Balance param for FrameGrabberC, read value / 4096 */
        CCSEL               =14000,   /*<? Mask Selector of CC1, CC2, CC3 and CC4 into mask bit field*/
        CCSEL0               =14001,   /*<? kept for compatibility, use CC0, CC0_INVERT, CC0_DEBOUNCE */
        CCSEL1               =14002,   /*<? kept for compatibility, use CC1, CC1_INVERT */
        CCSEL2               =14003,   /*<? kept for compatibility, use CC2, CC2_INVERT */
        CCSEL3               =14004,   /*<? kept for compatibility, use CC3, CC3_INVERT*/
        CCSEL_INVERT         =14005,   /*<? Polarity Mask Selector of CC1, CC2, CC3 and CC4*/
        CCSEL_INVERT0            =14006,   /*<? kept for compatibility, use CC0, CC0_INVERT, CC0_DEBOUNCE */
        CCSEL_INVERT1        =14007,   /*<? kept for compatibility, use CC1, CC1_INVERT */
        CCSEL_INVERT2        =14008,   /*<? kept for compatibility, use CC2, CC2_INVERT */
        CCSEL_INVERT3        =14009,   /*<? kept for compatibility, use CC3, CC3_INVERT */

        /// <summary>
        /// The source and polarity identifiers for CC1 to CC4 are numbered in parallel: source
        /// 1404n, polarity 1403n for CCn.
        /// </summary>
        CC1_SOURCE  =          14041,   /*<? 0 = high active, 1 = low active */
        CC1_POLARITY  =        14031,   /*<? 0 = high active, 1 = low active */

        CC2_SOURCE  =          14042,
        CC2_POLARITY  =        14032,

        CC3_SOURCE  =          14043,
        CC3_POLARITY  =        14033,

        CC4_SOURCE  =          14044,
        CC4_POLARITY  =        14034,

        DIGIO_INPUT         =14010,   /*<? general bitborder for digital input on DigIO of CC1,CC2, CC3 (CC4?) */
        DIGIO_OUTPUT        =14020,   /*<? general bitborder for digital output on DigIO of CC1,CC2, CC3 (CC4?) */

        IMAGE_TAG=  22000,   /*<? image number, add to every image */
        TIMESTAMP= 22020,    /*<? not used */
        TIMESTAMP_LONG= 22030,/*<? timestamp as counter, use with interrupt*/
        TIMESTAMP_LONG_FREQUENCY = 22031, /*<? timestamp frequency in Hz */

        LICENSESTRING0=23000,       /*<? word 1 of license string */
        LICENSESTRING1=23010,       /*<? word 2 of license string */
        LICENSESTRING2=23020,       /*<? word 3 (and 4) of license string */
        ACCESS_POINTER=23030,       /*<? login control block pointer */

        ROIX=23100,  /*<? Applicative: filterparam X offset*/
        ROIY=23110,  /*<? Applicative: filterparam Y offset*/
        SHADING_SUBIMAGE=23120,   /*<? obsolete  */
        SHADING_MULTENABLE=23130, /*<? obsolete */
        SHADING_OFFSETENABLE=23140, /*<? obsolete */
        /// <summary>
        /// SHADING_SUBENABLE shares 23140 with SHADING_OFFSETENABLE.
        /// </summary>
        SHADING_SUBENABLE=23140,  /*<? obsolete */
        SHADING_MAX_MULT=23135,   /*<? obsolete */
        SHADING_RUNSUBIMAGE0 =23121, /*<? obsolete */
        SHADING_RUNSUBIMAGE1 =23122, /*<? obsolete */
        SHADING_RUNSUBIMAGE2 =23123, /*<? obsolete */
        SHADING_RUNSUBIMAGE3 =23124, /*<? obsolete */
        SHADING_ENABLEMULT0=23131, /*<? obsolete */
        SHADING_ENABLEMULT1=23132, /*<? obsolete */
        SHADING_ENABLEMULT2=23133, /*<? obsolete */
        SHADING_ENABLEMULT3=23134, /*<? obsolete */
        SHADING_ENABLESUB0=23141, /*<? obsolete */
        SHADING_ENABLESUB1=23142, /*<? obsolete */
        SHADING_ENABLESUB2=23143, /*<? obsolete */
        SHADING_ENABLESUB3=23144, /*<? obsolete */
        SHADING_FPNENABLE=23150,  /*<? obsolete */
        SHADING_ENABLEFPN0 =23151,/*<? obsolete */
        SHADING_ENABLEFPN1 =23152, /*<? obsolete */
        SHADING_ENABLEFPN2 =23153, /*<? obsolete */
        SHADING_ENABLEFPN3 =23154, /*<? obsolete */
        SHADING_THRESHOLD0=23156,   /*<? obsolete */
        SHADING_THRESHOLD1=23157,   /*<? obsolete */
        SHADING_THRESHOLD2=23158,   /*<? obsolete */
        SHADING_THRESHOLD3=23159,   /*<? obsolete */
        SHADING_MULTFILE0 =23160, /*<? obsolete */
        SHADING_SUBFILE0  =23170, /*<? obsolete */
        SHADING_FPNFILE0  =23180, /*<? obsolete */
        SHADING_MULTFILE1 =23210, /*<? obsolete */
        SHADING_SUBFILE1 =23225, /*<? obsolete */
        SHADING_FPNFILE1  =23230, /*<? obsolete */
        SHADING_MULTFILE2 =23240, /*<? obsolete */
        SHADING_SUBFILE2 =23250, /*<? obsolete */
        SHADING_FPNFILE2  =23260, /*<? obsolete */
        SHADING_MULTFILE3 =23270, /*<? obsolete */
        SHADING_SUBFILE3 =23280, /*<? obsolete */
        SHADING_FPNFILE3  =23290, /*<? obsolete */

        CONTRAST =23200, /*<? Applicative: filterparam */
        BRIGHTNESS=23220, /*<? Applicative: filterparam*/

        DOWNSCALE = 24040, /*<? frame end offset in lines */
        /// <summary>
        /// DOWNSCALE and LINE_DOWNSCALE share 24040; the accepted factor range is 1 to 128.
        /// </summary>
        LINE_DOWNSCALE = 24040, /*<? Linescan down-scaling factor in vertical direction (1 - 128) */
        LINE_DOWNSCALEINIT  = 24050, /*<? enable Average mode for line downscaling (1) or decimation (0) */
        FLASH_POLARITY = 24060, /*<? Polarity for the Flash output: 0=high active, 1=low active */
        /// <summary>
        /// Same identifier as STROBEPULSEDELAY (8700).
        /// </summary>
        FLASHDELAY  = 8700, /*<? delay before flash pulse in us*/
        LOAD_SHADINGDATA= 24070, /*<? upload file with gain tables*/
        CLEAR_SHADINGDATA= 24080, /*<? clear all gain tables*/
        LINESHADINGPARAMETER =    24081,  /*<? [shading] [rw] [i]subparam_text1 */
        /// <summary>
        /// ONED_SHADINGPARAMETER is an alias of LINESHADINGPARAMETER.
        /// </summary>
        ONED_SHADINGPARAMETER =    24081, /*<? [shading] [rw] [i] subparam_text1 */
        LINESHADING_SUB_ENABLE =  24082, /*<? [shading] offset shading on/off */
        LINESHADING_MULT_ENABLE  = 24083, /* [shading] gain shading on/off*/
        /// <summary>
        /// ENABLEDISABLE_SHADING shares 24083 with LINESHADING_MULT_ENABLE, so switching overall
        /// shading and gain shading use one identifier.
        /// </summary>
        ENABLEDISABLE_SHADING    = 24083, /*<[shading] overall shading on/off*/
        SHADING_WIDTH = 	24089, /*<[shading] Shading image width in pixels*/
        AUTO_SHADING_WIDTH = 	24090, /*<[shading] 1: calculate Shading image width automatically, default:1. For FG-A only */
        WRITE_SHADING_12	= 24091, /*<[shading] 1: Write 12-bit shading data in special format. Only for FrameGrabber-E/P/C and lcon. 0: Write 16-bit Data. Default 0.*/

        LINESHADING_MULT_FILENAME = 24084, /*<? [shading] [rw]  file name gain*/
        LINESHADING_SUB_FILENAME =  24085, /*<? [shading] [rw] [i] file name offset*/
        LINESHADING_LOAD_FROM_FILE= 24086, /*<? [shading] trigger: load from file name*/
        LINESHADING_MODE =          24087, /*<? [shading] hardware or software normalized shading mode */

        DMASTATUS = 24092, /*<? DMA or IRQ status*/
        LINEVALID_SIGNAL_COUNT= 24093, /*<? number of line valid signals*/
        FRAMEVALID_SIGNAL_COUNT= 24094, /*<? number of frame valid = image valid signals*/

        /// <summary>
        /// ONED_SHADING_FILE and LOAD_ONED_SHADINGDATA are aliases of 24084 and 24086 above.
        /// </summary>
        ONED_SHADING_FILE =         24084, /*<<? [shading] [rw]  file name gain*/
        LOAD_ONED_SHADINGDATA  =    24086, /*<? [shading] trigger: load from file name*/
        BURSTLENGTH = 24097, /*<<? [config] DMA burst length (number of 8-byte transactions in PCIe mem reads for DMA, used while changing iPort resolution, only for XCV5 / XCV5P platforms, =16MHz*/
        SUPERFRAME = 24098, /*<<? [config] Enable "double size" mode, two cameras data lines are combined into a frame. only for XCV5 / XCV5P platforms and clientcontrol firmwares*/
        PLX_CLK = 24102, /*<? PCIe core clock frequency in Hz*/
        MEASURED_PCIE_CLK = 24103, /*<? PCIe clock measured*/
        FPGA_CLK = 24104, /*<? FPGA clock in Hz*/
        HAP_FILE = 24108, /*<? Complete URL used for Set File (or File Get) to load the file*/
        GLOBAL_ACCESS = 24110, /*<? [config] forced access mode (override the access mode changed with CL_SetFileAccessMode in the app)*/
        DOC_URL = 24112, /*<? [config] generic URL to documentation (used to generate default A_HAP_DOCURL param)*/
        PARAM_DESCR = 24114, /*<? [doc] textual description for different modes of the parameter, can contain CR/LF*/
        REG_VALUE_STRING = 24115, /*<? [doc] the value of the register in string representation. E.g. firmware name and variant/revision*/

        CAMPORT_CONFIG = 30000, /*<? Camera Port  Configuration, for Falcon only*/
        CAMERA_TYPE = 30001, /*<? Camera Type, for CXP Camera Type auto detection*/
        /* host side video processing Parameters*/
        COLOR_FLAVOUR = 30002, /*<? 1 for Bayer, default -1 and calculated in low level part */
        FILLLEVEL = 110086, /*<? [DMA][R][i] for debug and optimization, maximum value for fill level*/
        OVERFLOW = 110087, /*<? [DMA][RW][i] for debug: TLP sent despite fifo overflow ?*/
        MISSING_CAMERA_FRAME_RESPONSE = 300248, /*<? [configuration] configure behavior if no response from camera */
        MISSING_CAMERA_FRAME_RESPONSE_CLEAR = 300249,

        /* LUT Parameters*/
        NOISEFILTER=		110016,    /*<? Noise filter*/
        LUT_TYPE=		110017,    /*<? LUT type*/
        LUT_CUSTOM_FILE=  300000,    /*<? lut file to upload*/
        LUT_SAVE_FILE=	110021,    /*<? file to save the LUT*/
        LUT_VALUE = 300001,     /*<? LUT: single gain value for input value, red channel in case of RGB */
        PROCESSING_GAIN=300002,     /*<? LUT: Gain for variable LUT */
        PROCESSING_GAMMA=300003,    /*<? LUT: gamma for variable LUT */				
        PROCESSING_OFFSET=300004,   /*<? LUT: offset for variable LUT */
        PROCESSING_INVERT=300005,   /*<? LUT: invert = (MAXVAL - result) for variable LUT */
        LUT_IMPLEMENTATION_TYPE=300006, /*<? LUT type: hardware 0 (LUT16to8) or host 1 */               
        LUT_IN_BITS=300007,     /*<? LUT: Accuracy of input: 8-16. Also set automatically in LC_SET command. */
        LUT_OUT_BITS=300008,    /*<? LUT: Accuracy of output: 8-16.  Also set automatically in LC_SET command. */				
        LUT_VALUE_RED=300009,    /*<? LUT: single value for input value */
        LUT_VALUE_GREEN=300010,  /*<? LUT: single value for input value */
        LUT_VALUE_BLUE=300011,   /*<? LUT: single value for input value */
        LUT_BASEPOINTS=300012,   /*<? LUT: number of base points */
                
        SHADING_GAIN_ENABLE=300100,    /*<? enable the processing gain/offset */
        SHADING_GRAY_FILENAME=300101,    /*<? file to load shading gain image */
        SHADING_OFFSET_ENABLE=300102,    /*<? enable the processing gain/offset */
        SHADING_BLACK_FILENAME=300103,    /*<? file to load shading offset image */
        SHADING_DEAD_PIXEL_INTERPOLATION_ENABLE=300104,    /*<? Enable dead-pixel interpolation */
        SHADING_DEAD_PIXEL_INTERPOLATION_THRESHOLD=300105,    /*<? 12-bit threshold for detecting dead pixels in the gain image */
        SHADING_GAIN_CORRECTION_MODE=300106,/*<? gain/offset calculation mode: 1= calulate, 0 = from file */
        SHADING_APPLY_SETTINGS=300107,    /*<? Apply LINESHADING param  */
        SHADING_GAIN_NORMALIZATION_VALUE=300108,    /*<? gain value used for normalization */
        SHADING_ENABLE=				300109,    /*<? enable/disable all shading corrections */
        
        REVERSE_X	=               300110, /*<? Reverse image lines to transform Left to Right / Right to Left sensor readout into Right to Left, as HW limitation prevent from reading columns in reverse order */
        TAPGEOMETRY	=               300111, /*<? Specific rearrangement of sensor taps readout direction to get a proper tap image */
        VANTAGEPOINT	=               300112, /*<? Origin of the Frame in coordinates constistant with WIDTH */ 
        SENSORWIDTH	=		200220, /*<? X-dimension of light sensitive area */
        SENSORHEIGHT=		200221, /*<? Y-dimension of light sensitive area */

        AREATRIGGERMODE=			300200, /*<? enable / disable the "exposure duration" trigger mode, 1=enable */
        TRIGGERSTATE=				300201, /*<? trigger status*/
        /// <summary>
        /// Shares 90 with FRAMESPERSEC, so both names address the same rate setting.
        /// </summary>
        TRIGGER_FRAMESPERSECOND=	90,     /*<? trigger rate in 1000 pulses per second ( = FRAMESPERSEC) */
        TRIGGER_EXCEEDED_PERIOD_LIMITS=  300202, /*<? Detected trigger pulses beyond prescaler */
        TRIGGER_EXCEEDED_PERIOD_LIMITS_CLEAR=300203,
        TRIGGERIN_DEBOUNCE=			300204, /*<? time in microseconds to wait before treating an incoming pulse as valid, and to resect a new falling edge */
        TRIGGERIN_SRC=    			8110, /*<? input signal used for TRIGGERIN_... */

        TRIGGERIN_POLARITY=		8116, /*<? reverse sense of triggerOut: 0=high-active, 1=low-active,*/
        SOFTWARETRIGGER_IS_BUSY=	110075, /*<? [GDMA] [R] [i] Fill level of command FIFO (1 if busy, 0 if not busy)*/

        TRIGGERIN_DOWNSCALE=			300205, /*<? Divide incoming signal frequency by this number (1=\E4bernehmen jeden Impuls)*/
        /// <summary>
        /// Phase is 0-based: with a downscale of 3 and a phase of 1, the second, fifth, eighth
        /// pulse and so on are taken.
        /// </summary>
        TRIGGERIN_DOWNSCALE_PHASE=	300206, /*<? first pulse to be taken into account, 0-based*/
        TRIGGERIN_STATS_PULSECOUNT=	300207, /*<? count of pulses after downscaling! Triggerin_source must be set externally*/
        TRIGGERIN_STATS_PULSECOUNT_CLEAR=	300208, /*<? write to clear counters*/
        TRIGGERIN_STATS_FREQUENCY=	300209, /*<? instantaneous frequency measurement for TRIGGERIN_SOURCE*/
        TRIGGERIN_STATS_MINFREQUENCY=	300210, /*<? minimum TRIGGERIN_SOURCE frequency measured since last clear*/
        TRIGGERIN_STATS_MAXFREQUENCY=	300211, /*<? maximum TRIGGERIN_SOURCE frequency measured since last clear*/
        TRIGGERIN_STATS_MINMAXFREQUENCY_CLEAR=	300212, /*<? write zero to clear the min and max frequency readings*/
        /// <summary>
        /// Accepted multiplier range is 1 to 255.
        /// </summary>
        TRIGGER_MULTIPLY_PULSES=		300213, /*<? multiply incoming trigger signal freqency by integer 1..255*/
        TRIGGERQUEUE_MODE=	300214, /*<? determines how to process frames in the trigger queue, when more pending than platform/camera can get started. 0 = start as much as possible, 1 = start newest human command only (leave others pending) , 2 = start newest queued command (leave others pending)*/
        TRIGGERQUEUE_FILLLEVEL=	300215, /*<? [R] number of queued commands pending (including the one currently being processed, if any)*/   
        /// <summary>
        /// A downscale of 2 acquires on every second trigger; the four pulse-form generators 0 to 3
        /// each take four consecutive identifiers in the same order.
        /// </summary>
        TRIGGER_PULSEFORMGEN0_DOWNSCALE=	300216, /*<? scale frequency e.g. 2 for acquisition every 2nd trigger*/
        TRIGGER_PULSEFORMGEN0_DOWNSCALE_PHASE=	300217, /*<? initial offset to pulseformgen downscale*/
        TRIGGER_PULSEFORMGEN0_DELAY=	300218, /*<? pulse delay in microseconds*/
        TRIGGER_PULSEFORMGEN0_WIDTH=	300219, /*<? duration of pulse*/
        TRIGGER_PULSEFORMGEN1_DOWNSCALE=	300220, /*<? scale frequency e.g. 2 for acquisition every 2nd trigger*/
        TRIGGER_PULSEFORMGEN1_DOWNSCALE_PHASE=	300221, /*<? initial offset to pulseformgen downscale*/
        TRIGGER_PULSEFORMGEN1_DELAY= 	300222, /*<? pulse delay in microseconds*/
        TRIGGER_PULSEFORMGEN1_WIDTH= 	300223, /*<? duration of pulse*/
        TRIGGER_PULSEFORMGEN2_DOWNSCALE=	300224, /*<? scale frequency e.g. 2 for acquisition every 2nd trigger*/
        TRIGGER_PULSEFORMGEN2_DOWNSCALE_PHASE=	300225, /*<? initial offset to pulseformgen downscale*/
        TRIGGER_PULSEFORMGEN2_DELAY= 	300226, /*<? pulse delay in microseconds*/
        TRIGGER_PULSEFORMGEN2_WIDTH= 	300227, /*<? duration of pulse*/
        TRIGGER_PULSEFORMGEN3_DOWNSCALE=	300228, /*<? scale frequency e.g. 2 for acquisition every 2nd trigger*/
        TRIGGER_PULSEFORMGEN3_DOWNSCALE_PHASE=	300229, /*<? initial offset to pulseformgen downscale*/
        TRIGGER_PULSEFORMGEN3_DELAY= 	300230, /*<? pulse delay in microseconds*/
        TRIGGER_PULSEFORMGEN3_WIDTH= 	300231, /*<? duration of pulse*/
        /// <summary>
        /// Outputs 0 to 3 are 300232 to 300235; outputs 4 to 7 continue at 300244, after the event
        /// identifiers.
        /// </summary>
        TRIGGEROUT_SELECT0=	300232,	/*<? Trigger-output routing mux for output 0*/
        TRIGGEROUT_SELECT1=	300233,	/*<? Trigger-output routing mux for output 1*/
        TRIGGEROUT_SELECT2=	300234,	/*<? Trigger-output routing mux for output 2*/
        TRIGGEROUT_SELECT3=	300235,	/*<? Trigger-output routing mux for output 3*/
        TRIGGEROUT_STATS_SOURCE=	300236, /*<? input signal to be monitored in TRIGGEROUT_STATS_PULSECOUNT selector, normally select any of the 4 possible trigger out*/
        TRIGGEROUT_STATS_PULSECOUNT=	300237, /*<? input signal frequency poll*/
        TRIGGEROUT_STATS_PULSECOUNT_CLEAR=	300238, /*<? write to clear */
        TRIGGERIN_EVENT_SRC=			300239, /*<? event to be raised on edge detection of 
                                trigger-in normally leave at default =TRIGGERIN */
        TRIGGER_QUEUE_FILLLEVEL_EVENT_ON_THRESHOLD=	300240, /*<? pulse "event" signal when fill level reaches threshold (0=off) */
        TRIGGER_QUEUE_FILLLEVEL_EVENT_OFF_THRESHOLD=	300241, /*<? releases pulse "event" signal when fill level reaches lower threshold (0=off) */
        TRIGGER_OUTPUT_EVENT_SELECT=			300242, /*<? Which event to use in triggerquee fill level event pulse, default imgvalid  */
        TRIGGERIN_BYPASS_SRC=			300243, /*<? prepose bypass signal to csiltrigger (TRIGGER_...), e.g. bypass+TRIGGER_STATS_...*/

        TRIGGEROUT_SELECT4=	300244,	/*<? Trigger-output routing mux for output 4 -Recipient specific*/
        TRIGGEROUT_SELECT5=	300245,	/*<? Trigger-output routing mux for output 5 -Recipient specific*/
        TRIGGEROUT_SELECT6=	300246,	/*<? Trigger-output routing mux for output 6 -Recipient specific*/
        TRIGGEROUT_SELECT7=	300247,	/*<? Trigger-output routing mux for output 7 -Recipient specific*/

        TRIGGERCC_SELECT0=	300250,	/*<? Trigger-input routing mux for CC-In 0 -Recipient specific*/
        TRIGGERCC_SELECT1=	300251,	/*<? Trigger-input routing mux for CC-In 1 -Recipient specific*/
        TRIGGERCC_SELECT2=	300252,	/*<? Trigger-input routing mux for CC-In 2 -Recipient specific*/
        TRIGGERCC_SELECT3=	300253,	/*<? Trigger-input routing mux for CC-In 3 -Recipient specific*/
        TRIGGER_LEGACY_MODE=	300254,	/*<? use old mode A ... D */



        /* Concerns Camera states */
        SC=                            110138, /*<? Subcamera: sensorline (1 or 2) for ArrayCam*/
        SC_SUBSENSORCOUNT =            110118, /*<? Number of subsensors, if sensor is  split*/
        SC_SENSORLENGTH   =            110119, /*<? sensor length for subsensors*/
        SC_TAPCOUNT       =            110120, /*<? taps count for every subsensor*/
        SC_ROTATEDSENSOR  =            110121, /*<? subsensors are vertically arranged*/
        SC_READOUTDIRECTION=           110122, /*<? readout direction: right->left, left->right*/
        SC_PIXELORDER   =              110123, /*<? order of the data in the transferred image*/
        SC_UPDATESCHEME = 110124, /*<? image update status of the tap images:
                                    0:use last image-> no reset of updated flag,
                                    1:resent last image, if there is no trigger,
                                    2:interpolate pixel, missing due to trigger loss */	

        IMAGEHEIGHT       =            110061, /*<? only used in case of TRIGGERCON_MODE_1, represent the actual height in trigger mode*/
        SHAFTENCODERMODE  =            110065,
        IMGTRIGGER_IS_BUSY  =            110066,
        IMGTRIGGERDEBOUNCING=110064,

        TRIGGERCAMERA_GPO0 = 200330,
        TRIGGERCAMERA_GPO1 = 200331,
        TRIGGERCAMERA_GPO2 = 200332,
        TRIGGERCAMERA_GPO3 = 200333,
        TRIGGERCAMERA_GPO4 = 200334,
        TRIGGERCAMERA_GPO5 = 200335,
        TRIGGERCAMERA_GPO6 = 200336,
        TRIGGERCAMERA_GPO7 = 200337,
        TRIGGERCAMERA_OUT_SELECT = 200338, /* select selector for final camera trigger */
        /// <summary>
        /// TRIGGERCAMERA_SOURCE is an alias of TRIGGERCAMERA_OUT_SELECT (200338).
        /// </summary>
        TRIGGERCAMERA_SOURCE = 200338,
        TRIGGERCAMERA_POLARITY = 200354,  /* select polarity for final camera trigger */
        
        TRIGGERCAMERA_INPUT_MONITOR = 200339, /* current state of final input selector */  
        TRIGGERCAMERA_GPI_MONITOR = 200340, /* Current state of bits 0 - 7 of camera Port GPI, concatenate the bits */

        /* [config] sensor monitoring for cl devices: */
        SYSTEMMONITOR_FPGA_TEMPERATURE = 200341,
        SYSTEMMONITOR_FPGA_VCC_INT = 200342,
        SYSTEMMONITOR_FPGA_VCC_AUX = 200343,
        SYSTEMMONITOR_BOARD_POWER = 200344,
        SYSTEMMONITOR_CXP_CHIP_TEMPERATURE = 200345,
        SYSTEMMONITOR_RAM_CHIP_TEMPERATURE = 200346,
        SYSTEMMONITOR_CXP_POWER_REGULATOR_TEMPERATURE = 200347,
        SYSTEMMONITOR_POWER_REGULATOR_TEMPERATURE = 200348,
        SYSTEMMONITOR_FPGA_DNA = 200349,
        SYSTEMMONITOR_CHANNEL_CURRENT = 200350,
        SYSTEMMONITOR_CHANNEL_VOLTAGE = 200351,        
        SYSTEMMONITOR_CHANNEL_STATE = 200353,

        SAMPLING_RATE = 200365, /*<? CXP sampling rate in MHz, when there are multiple possible options, controlled reset config must be enabled for the changes to take effect*/
        PIXELFORMAT = 200368, /*<? [PacketModeBuilder] [configure] CXP packet mode*/
        CXP_TRIGGER_PACKET_MODE = 200369, /*<? [PacketModeBuilder] [configure] CXP trigger packet mode*/

        SHAFTENCODER_COMPENSATION_ENABLE	= 200370, /*<? [configure] enable / disable the shaft encoder trigger skipping compensation for linescan. */
        SHAFTENCODER_COMPENSATION_COUNT		= 200371, /*<? [configure] [W] in case of shaft encoder trigger state , this value is written when we get a sync signal from FOV. */
        /// <summary>
        /// 200372 is also OUTPUT_APPEND_NUMBER, so both names address one identifier.
        /// </summary>
        SYSTEMMONITOR_FPGA_VCC_BRAM = 200372, /* supply voltage of Block Ram*/
        SYSTEMMONITOR_CURRENT_LINK_WIDTH = 200373, /*PCIe link parameters */
        SYSTEMMONITOR_CURRENT_LINK_SPEED = 200374,
        SYSTEMMONITOR_PCIE_LINK_GEN2_CAPABLE = 200375,
        SYSTEMMONITOR_PCIE_LINK_PARTNER_GEN2_CAPABLE = 200376,
        SYSTEMMONITOR_PCIE_TRAINED_PAYLOAD_SIZE = 200377,
        SYSTEMMONITOR_EXTENSION_CONNECTOR_PRESENT	= 200378, /*board has extension connector*/
        SYSTEMMONITOR_POCL_STATE_PORT_A = 200379, /*PoCl monitoring information*/
        SYSTEMMONITOR_POCL_STATE_PORT_B = 200380, /*PoCl monitoring information*/
        ALTERNATIVE_BOARD_DETECTION = 200381, /*If model detection of the board does not work, please write the model number to this parameter directly*/
        CUSTOM_BIT_SHIFT_RIGHT = 200396,
        LINETRIGGERDEBOUNCING=110063, /*<Minimimum period between linetriggers in trigger mode B*/

        IMGTRIGGER_ASYNC_HEIGHT=110067, /*<number of lines to take in async mode*/

        GPI = 140100, /*<? state of back connector gpi*/
        FRONT_GPI = 200382, /*<? state of front connector gpi*/

        TRIGGERIN_STATS_SOURCE=  200398, /*<? Monitoring device signal source selection*/
        TRIGGERIN_STATS_POLARITY= 200399, /*<? Polarity of the selected Monitoring device signal*/

        /// <summary>
        /// These selector names share their values with the TRIGGEROUT_..._SOURCE names below; the
        /// front GPO selectors use 200392 and 200393.
        /// </summary>
        TRIGGEROUT_SELECT_GPO_0 = 200384,
        TRIGGEROUT_SELECT_GPO_1 = 200385,
        TRIGGEROUT_SELECT_GPO_2 = 200386,
        TRIGGEROUT_SELECT_GPO_3 = 200387,
        TRIGGEROUT_SELECT_FRONT_GPO_0 = 200392,
        TRIGGEROUT_SELECT_GPO_4 = 200388,
        TRIGGEROUT_SELECT_GPO_5 = 200389,
        TRIGGEROUT_SELECT_GPO_6 = 200390,
        TRIGGEROUT_SELECT_GPO_7 = 200391,
        TRIGGEROUT_SELECT_FRONT_GPO_1 = 200393,
        OUTPUT_APPEND_NUMBER = 200372,
        LINE_PAYLOAD_SIZE = 200400,
        CLHS_TRIGGER_PULSE_MESSAGE = 200401,

        /*Properties addressing the output data path*/
        TRIGGEROUT_GPO_0_SOURCE = 200384,
        TRIGGEROUT_GPO_0_POLARITY = 200410,
        TRIGGEROUT_GPO_1_SOURCE = 200385,
        TRIGGEROUT_GPO_1_POLARITY = 200411,
        TRIGGEROUT_GPO_2_SOURCE = 200386,
        TRIGGEROUT_GPO_2_POLARITY = 200412,
        TRIGGEROUT_GPO_3_SOURCE = 200387,
        TRIGGEROUT_GPO_3_POLARITY = 200413,
        TRIGGEROUT_GPO_4_SOURCE = 200388,
        TRIGGEROUT_GPO_4_POLARITY = 200414,
        TRIGGEROUT_GPO_5_SOURCE = 200389,
        TRIGGEROUT_GPO_5_POLARITY = 200415,
        TRIGGEROUT_GPO_6_SOURCE = 200390,
        TRIGGEROUT_GPO_6_POLARITY = 200416,
        TRIGGEROUT_GPO_7_SOURCE = 200391,
        TRIGGEROUT_GPO_7_POLARITY = 200417,
        TRIGGEROUT_FRONT_GPO_0_SOURCE = 200392,
        TRIGGEROUT_FRONT_GPO_0_POLARITY = 200418,
        TRIGGEROUT_FRONT_GPO_1_SOURCE = 200393,
        TRIGGEROUT_FRONT_GPO_1_POLARITY = 200419,

        /// <summary>
        /// Analyzer 0 uses 200420 to 200425 and analyzer 1 the same layout at 200430 to 200435;
        /// SIGNAL_ANALYZER_CLEAR resets the counters and the min and max periods.
        /// </summary>
        SIGNAL_ANALYZER_0_SOURCE = 200420, /*<? Monitoring device signal source selection*/
        SIGNAL_ANALYZER_0_POLARITY = 200421, /*<? Polarity of the selected Monitoring device signal*/
        SIGNAL_ANALYZER_0_PERIOD_CURRENT = 200422, /*<? Measured period of the last received pulse */
        SIGNAL_ANALYZER_0_PERIOD_MAX = 200423, /*<? Maximum measured period for Signal Analysis 1 */
        SIGNAL_ANALYZER_0_PERIOD_MIN = 200424, /*<? Minimum measured period for Signal Analysis 1 */
        SIGNAL_ANALYZER_0_PULSE_COUNT = 200425, /*<? Count of incomming pulses for Signal Analysis 1 */
        SIGNAL_ANALYZER_1_SOURCE = 200430, /*<? Monitoring device signal source selection*/
        SIGNAL_ANALYZER_1_POLARITY = 200431, /*<? Polarity of the selected Monitoring device signal*/
        SIGNAL_ANALYZER_1_PERIOD_CURRENT = 200432, /*<? Measured period of the last received pulse */
        SIGNAL_ANALYZER_1_PERIOD_MAX = 200433, /*<? Maximum measured period for Signal Analysis 1 */
        SIGNAL_ANALYZER_1_PERIOD_MIN = 200434, /*<? Minimum measured period for Signal Analysis 1 */
        SIGNAL_ANALYZER_1_PULSE_COUNT = 200435, /*<? Count of incomming pulses for Signal Analysis 1 */
        SIGNAL_ANALYZER_PULSE_COUNT_DIFFERENCE = 200439,
        SIGNAL_ANALYZER_CLEAR = 200438, /*<? Clear Counters and minimum and maximum values*/
        
        CUSTOM_SIGNAL_EVENT_0_SOURCE = 200440, 
        CUSTOM_SIGNAL_EVENT_0_POLARITY = 200441, 
        CUSTOM_SIGNAL_EVENT_1_SOURCE = 200442,
        CUSTOM_SIGNAL_EVENT_1_POLARITY = 200443,

        // Names used by the device's frame grabber code
        ROI_OFFSET_X = XOFFSET,
        ROI_OFFSET_Y = YOFFSET,
        ROI_WIDTH = WIDTH,
        ROI_HEIGHT = HEIGHT,
        TRIGGER_MODE = TRIGGERMODE,
        CPF_BASIC_DIN = DIGIO_INPUT,
        CPF_BASIC_DOUTSET = DIGIO_OUTPUT,
        CPF_FLAG = 300200, /*<? trigger flags of the camera port */
    };
}
