namespace ExternalServices.Model.Types
{
    /// <summary>
    /// The various status types
    /// </summary>
    public enum StatusType
    {
        /// <summary>
        /// Zero is PROCESS, so an unset StatusType reads as PROCESS.
        /// </summary>
        PROCESS = 0,
        SUCCESS = 1,
        ERROR = 2,
        FAIL = 3,
        INPROGRESS = 4
    }
}
