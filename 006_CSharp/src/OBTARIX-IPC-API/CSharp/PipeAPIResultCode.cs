namespace HSIPCAPI
{
    /// <summary>
    /// Result codes returned by the PipeAPI calls.
    /// </summary>
    public enum PipeAPIResultCode : int
    {
        SUCCESS = 0,
        INVALID_ARGUMENT = 1,
        INTERNAL_ERROR = 2,
        NOT_CONNECTED = 3,
        TIMEOUT = 4,
        EXCEPTION = 5,
        UNSUPPORTED = 6,
        INTERRUPTED = 7
    }
}
