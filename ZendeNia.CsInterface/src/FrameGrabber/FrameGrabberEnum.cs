#pragma warning disable CA1069

namespace ZendeNia.CsInterface.FrameGrabber
{
    /// <summary>
    /// Acquire passes this to Fg_AcquireEx as an int. ACQ_STANDARD and ACQ_BLOCK lie inside
    /// ACQ_MODE_MASK, the low 16 bits, while ACQ_NO_AUTOSTOP is bit 16, above the mask, so it
    /// occupies a separate bit from the mode values.
    /// </summary>
    public enum AcquisitionMode
    {
        ACQ_STANDARD = 0x1,
        ACQ_BLOCK = 0x2,
        ACQ_MODE_MASK = 0xFFFF,
        ACQ_NO_AUTOSTOP = 0x00010000,
        /// <summary>
        /// Alias for ACQ_STANDARD, so it passes 1.
        /// </summary>
        ContinuousStream = ACQ_STANDARD
    }

    /// <summary>
    /// StopAcquisition passes this as the last int argument of Fg_stopAcquireEx. Members from
    /// different prefix groups reuse the same small numbers, so the name used does not change the
    /// value sent.
    /// </summary>
    public enum AppletCommand
    {
        LUT_TYPE_PROCESSING = 3,
        LUT_TYPE_CUSTOM = 0,
        LUT_IMPLEMENTATION_FULL_LUT = 0,
        LUT_IMPLEMENTATION_KNEELUT = 1,
        FG_MAX_VALUE = 0,
        FG_MEAN_VALUE = 1,
        FG_MAX_RANGE = 2,
        FG_CUSTOM_VALUE = 3,
        FG_APPLY = 1,
        ATM_GENERATOR = 1,
        ATM_EXTERNAL = 2,
        ATM_SOFTWARE = 4,
        TS_ACTIVE = 0,
        TS_ASYNC_STOP = 1,
        TS_SYNC_STOP = 2,
        FG_ONE = 1,
        FG_ZERO = 0,
        IS_BUSY = 1,
        IS_NOT_BUSY = 0,
        /// <summary>
        /// Alias for TS_ASYNC_STOP, so it passes 1, which is also the value of FG_ONE, FG_APPLY and
        /// IS_BUSY.
        /// </summary>
        Abort = TS_ASYNC_STOP
    }

    /// <summary>
    /// Passed as a uint port number. PORT_AB is 4, one past PORT_D.
    /// </summary>
    public enum CamPort
    {
        PORT_A = 0,
        PORT_B = 1,
        PORT_C = 2,
        PORT_D = 3,
        PORT_AB = 4,
        /// <summary>
        /// Alias for PORT_A, so it passes 0.
        /// </summary>
        A = PORT_A
    }

    /// <summary>
    /// CheckAndThrowOnError accepts only OK, so any other value raises, including positive ones
    /// such as INIT_OK. GetImage casts a negative buffer number to this type before throwing.
    /// Because some values carry two names, the error text built from the enum's ToString may show
    /// either name.
    /// </summary>
    public enum FgError
    {
        OK = 0,
        INIT_OK = 1,

        SOFTWARE_TRIGGER_PENDING = 8803,

        /// <summary>
        /// ERROR and DUMMY_BUFFER are both -1, so a -1 from the library cannot be told apart by
        /// enum name.
        /// </summary>
        ERROR = -1,
        DUMMY_BUFFER = -1,
        NO_PICTURE_AVAILABLE = -2,
        SISODIR5_NOT_SET = -5,
        INVALID_HANDLE = -6,
        ALR_INIT = -10,
        NOT_AVAILABLE = -12,
        NO_BOARD_AVAILABLE = -20,
        INVALID_BOARD_NUMBER = -21,
        BOARD_INIT_FAILED = -22,
        INVALID_CLOCK = -23,
        INVALID_DESIGN_NAME = -26,
        SYSTEM_LOCKED = -27,
        RESSOURCES_STILL_IN_USE = -28,
        CLOCK_INIT_FAILED = -29,
        WRONG_ARCHITECTURE = -50,
        WRONG_FIRMWARE_VERSION = -51,
        WRONG_RUNTIME_VERSION = -52,
        SOFTWARE_TRIGGER_BUSY = -60,
        INVALID_PORT_NUMBER = -61,
        EXCEPTION_IN_APPLET = -99,
        HAP_FILE_NOT_LOAD = -100,
        FILE_NOT_FOUND = -101,
        APPLET_NOT_ACCEPTED = -102,
        RECONFIGURATION_DISABLED = -103,
        RESTART_REQUIRED = -104,
        POWERCYCLE_REQUIRED = -105,
        MICROENABLE_NOT_INIT = -110,
        DLL_NOT_LOAD = -120,
        REG_KEY_NOT_FOUND = -121,
        VASDLL_NOT_LOAD = -122,
        ERROR_LOADING_MODULE = -123,
        UNEXPECTED_HAPLOAD = -130,

        SIZE_ERROR = -200,

        PTR_INVALID = -300,

        RANGE_ERR = -400,
        OVERFLOW_ERR = -401,

        NOT_ENOUGH_MEM = -500,

        DMATRANSFER_INVALID = -600,

        HAP_FILE_DONT_MATCH = -700,

        VERSION_MISMATCH = -701,

        ACCESS_DENIED = -702,

        RUNTIME_VERSION_TOO_OLD = -703,

        NOT_INIT = -2001,

        WRONG_SIZE = -2002,

        WRONG_NUMBER_OF_BUFFER = -2010,
        TOO_MANY_BUFFER = -2011,

        NOT_ENOUGH_MEMORY = -2020,

        MEMORY_ALREADY_ALLOCATED = -2024,

        CANNOT_WRITE_MEM_CONFIG_FAILED = -2026,
        INTERNAL_STATUS_ERROR = -2030,
        INTERNAL_ERROR = -2031,

        CANNOT_START = -2040,
        CANNOT_STOP = -2042,
        SYNC_ACQUIRE_NOT_SUPPORTED = -2045,

        INVALID_DESIGN = -2050,

        CONFIGURE_FAILED = -2052,
        RECONFIGURE_FAILED = -2053,
        NO_APPLET_ID = -2055,

        INVALID_MEMORY = -2060,

        MEMORY_IN_USE = -2061,

        INVALID_PARAMETER = -2070,
        ILLEGAL_WHILE_APC = -2071,
        APC_PRIORITY_ERROR = -2072,
        APC_ALREADY_REGISTERED = -2073,
        INVALID_VALUE = -2075,

        INVALID_FILENAME = -2076,
        INVALID_FILESIZE = -2077,

        INVALID_TYPE = -2078,
        INVALID_REGISTER = -7040,

        INVALID_MODULO = -7080,

        INVALID_CONFIGFILE = -5000,
        INVALID_CONFIGFILEEXT = -5000,
        FILE_ACCESS_DENIED = -5001,

        /// <summary>
        /// -2077 and -2078 repeat INVALID_FILESIZE and INVALID_TYPE, so a cast from those ints may
        /// display either name.
        /// </summary>
        ERROR_FREQUENCY_TOO_HIGH_FOR_PFG = -2077,
        ERROR_VALUE_TOO_LOW_FOR_FPS_OR_WIDTH_OR_DELAY = -2078,
        ERROR_VALUE_TOO_HIGH_FOR_FPS_OR_WIDTH_OR_DELAY = -2079,

        NOT_LOAD = -2080,

        ALREADY_STARTED = -2090,
        OPERATION_ABORTED = -2091,

        STILL_ACTIVE = -2100,

        NO_VALID_DESIGN = -2110,

        TIMEOUT_ERR = -2120,

        NOT_IMPLEMENTED = -2130,

        /// <summary>
        /// Both names are -2140 and compare equal.
        /// </summary>
        WRONG_TRIGGER_MODE = -2140,
        NOT_WRONG_TRIGGER_MODE = -2140,
        WRONG_TRIGGER_STATE = -2141,

        ALL_BUFFER_BLOCKED = -2150,

        NO_EVENTS_FOUND = -2160,
        CANNOT_COMBINE_DATA_EVENTS = -2161,
        INVALID_EVENTMASK = -2162,

        CANNOT_INIT_MICROENABLE = -3000,

        TRANSFER_NOT_ACTIVE = -3010,

        CLOCK_NOT_LOCKED = -3120,

        STILL_NOT_STARTED = -4000,

        VALUE_OUT_OF_RANGE = -6000,

        CANNOT_CHANGE_DISPLAY_WIDTH = -7000,
        CANNOT_CHANGE_DISPLAY_HEIGHT = -7005,

        CANNOT_CHANGE_DISPLAY_SIZE = -7010,
        NO_VALID_LICENSE = -7020,

        CANNOT_CHANGE_CAMERA_FORMAT = -7030,

        REGISTER_INIT_FAILED = -7050,

        INVALID_SHADING_CORRECTION_FILE = -7060,
        WRITE_LINE_SHADING_TIMEOUT = -7070,
        INVALID_IMAGE_DIMENSIONS = -7071,

        ERR_INVALID_FILE_DATA = -7072,
        ERR_RANGE_ERROR = -7073,

        CANNOT_CHANGE_DURING_ACQU = -7090,

        TOKEN_NOT_FOUND_ERROR = -8000,

        WRITE_ACCESS_DENIED = -8010,
        REGISTER_UPDATE_FAILED = -8020,

        DEVICE_IO_ERROR = -9000,
        INVALID_CONFIG_REGION = -9001,
        DEVICE_REMOVED = -9002,
        PARAMETER_NOT_IN_FILE = -9003
    }

    /// <summary>
    /// GetImage passes this as an int to Fg_getImageEx and returns the resulting buffer number,
    /// treating a negative result as an FgError.
    /// </summary>
    public enum ImageSelector
    {
        SEL_ACT_IMAGE = 200,
        SEL_LAST_IMAGE = 210,
        SEL_NEXT_IMAGE = 220,
        SEL_NUMBER = 230,
        SEL_NEW_IMAGE = 240,
        /// <summary>
        /// The image of the first (grey or red) plane, selected as the current image.
        /// </summary>
        GrayOrRed = SEL_ACT_IMAGE
    }
}
