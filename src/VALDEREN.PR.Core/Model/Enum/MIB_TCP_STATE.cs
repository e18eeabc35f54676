namespace VALDEREN.PR.Core.Model.Enum
{
    /// <summary>
    /// State of a TCP table row, as the owner-pid TCP table reports it (Windows SDK values).
    /// </summary>
    public enum MIB_TCP_STATE
    {
        /// <summary>
        /// Values start at 1, so a default (zero) state matches no member.
        /// </summary>
        CLOSED = 1,
        LISTEN = 2,
        SYN_SENT = 3,
        SYN_RCVD = 4,
        ESTAB = 5,
        FIN_WAIT1 = 6,
        FIN_WAIT2 = 7,
        CLOSE_WAIT = 8,
        CLOSING = 9,
        LAST_ACK = 10,
        TIME_WAIT = 11,
        DELETE_TCB = 12
    }
}
