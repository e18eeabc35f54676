namespace HSIPCAPI
{
    /// <summary>
    /// What a session's message asked of the service beyond its own end.
    /// </summary>
    public enum PipeSessionMsgFlags
    {
        /// <summary>
        /// Zero stays UNKNOWN, so an unset value asks for nothing.
        /// </summary>
        UNKNOWN = 0,
        PREP_FOR_UNINSTALL = 1
    }
}
