namespace ZendeNia.CsInterface.CameraLink
{
    /// <summary>
    /// Codes that may be returned by any CL_SERIAL_API function or may appear when calling ClGetErrorText.
    /// </summary>
    public enum CLError
    {
        ///<summary> function is working, no error</summary>
        OK = 0,
        ///<summary> function is working, no error</summary>
        ERR_NO_ERR = 0,
        ///<summary> buffer is too small to receive expected amount of data </summary>
        ERR_BUFFER_TOO_SMALL = -10001,
        ///<summary> manufacturer specified not in list or not existent </summary>
        ERR_MANU_DOES_NOT_EXIST = -10002,
        ///<summary> serial port is already in use </summary>
        ERR_PORT_IN_USE = -10003,
        ///<summary> time out </summary>
        ERR_TIMEOUT = -10004,
        ///<summary> invalid index of grabber </summary>
        ERR_INVALID_INDEX = -10005,
        ///<summary> invalid serial reference pointer - wrong initialization  </summary>
        ERR_INVALID_REFERENCE = -10006,
        ///<summary> specified error code to get text is not contained in list of known error codes</summary>
        ERR_ERROR_NOT_FOUND = -10007,
        ///<summary> this baud rate is not supported by the selected serial port </summary>
        ERR_BAUD_RATE_NOT_SUPPORTED = -10008,
        ///<summary> unable to allocate memory for communication </summary>
        ERR_OUT_OF_MEMORY = -10009,

        // not specified for serial
        ///<summary> Invalid arguments to a function (e.g. pointer == NULL) </summary>
        ERR_INVALID_ARG = -10097,
        ///<summary> Error while loading a dll</summary>
        ERR_UNABLE_TO_LOAD_DLL = -10098,
        ///<summary> Requested function within a dll could not be loaded</summary>
        ERR_FUNCTION_NOT_FOUND = -10099,
    }
}
