/*
 * Extends PipeServerMngr with a message-flag value that starts as UNKNOWN and is set by
 * PipeInitializer from the session that asked the pipe server to shut down.
 */
using HSIPCAPI;

namespace VALDEREN.PR.Hosting
{
    public class PRSPipeServerMngr : PipeServerMngr 
    {
        #region Fields
        private PipeSessionMsgFlags _flags;
        #endregion

        #region Constructors
        public PRSPipeServerMngr() 
        {
            _flags = PipeSessionMsgFlags.UNKNOWN;
        }
        #endregion

        #region Public_Properties
        public PipeSessionMsgFlags MsgFlags 
        {
            get => _flags; set => _flags = value;
        }
        #endregion
    }
}
