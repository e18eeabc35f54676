namespace HSIPCAPI
{
    /// <summary>
    /// Result codes returned by the PipeAPI calls.
    /// </summary>
    public enum PipeAPIResultCode : int
    {
        SUCCESS = 0,
        INVALID_ARGUMENT = 1,
        /// <summary>
        /// An alias with the same value, so it compares equal to INVALID_ARGUMENT and cannot be a
        /// separate switch case.
        /// </summary>
        INVALID_PARAMETER = INVALID_ARGUMENT,
        INTERNAL_ERROR = 2,
        NOT_CONNECTED = 3,
        TIMEOUT = 4,
        EXCEPTION = 5,
        UNSUPPORTED = 6,
        INTERRUPTED = 7,
        PIPE_READ_ERROR = 8
    }
}
