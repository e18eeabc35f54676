/*
 * Names nine session change kinds with codes 1 through 9, each with a Description attribute giving
 * human-readable text for that kind.
 */
using System.ComponentModel;

namespace VALDEREN.PR.Hosting.Model.Enum
{
    /// <summary>
    /// No member has the value zero, so a default or uninitialised SessionChangeReason holds 0 and
    /// matches no named kind.
    /// </summary>
    public enum SessionChangeReason
    {
        [Description("A console session has connected")]
        ConsoleConnect = 0x1,

        [Description("A console session has disconnected")]
        ConsoleDisconnect = 0x2,

        [Description("A remote session has connected")]
        RemoteConnect = 0x3,

        [Description("A remote session has disconnected")]
        RemoteDisconnect = 0x4,

        [Description("A user has logged on to a session")]
        SessionLogon = 0x5,

        [Description("A user has logged off from a session")]
        SessionLogoff = 0x6,

        [Description("A session has been locked")]
        SessionLock = 0x7,

        [Description("A session has been unlocked")]
        SessionUnlock = 0x8,

        [Description("The remote control status of a session has changed")]
        SessionRemoteControl = 0x9
    }
}
