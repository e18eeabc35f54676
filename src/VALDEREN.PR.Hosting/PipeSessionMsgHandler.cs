/*
 * Handles data read from one pipe client. Each read is parsed as a JSON object. For Version 1, a
 * MessageRequest of SHUTDOWN or PREPUNINSTALL marks the state SHUTDOWN and ERROR and disposes the
 * domain-list file stream, and PREPUNINSTALL also sets MsgFlags to PREP_FOR_UNINSTALL for
 * PipeInitializer to copy to the manager. Other versions and requests leave the state as READING,
 * and any parse or lookup failure sets ERROR and returns PIPE_READ_ERROR.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.Collections.Generic;

using NLog;

using HSIPCAPI;
using System.Text.Json;


namespace VALDEREN.PR.Hosting
{
    public class PipeSessionMsgHandler : PipeSession
    {
        #region Fields
        private PipeSessionMsgFlags _flags;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors

        public PipeSessionMsgHandler(NamedPipeServerStream npssObj) : base(npssObj) 
        {
            _flags = PipeSessionMsgFlags.UNKNOWN;
        }

        public PipeSessionMsgHandler(NamedPipeServerStream npssObj, int readBufferSize) : base (npssObj, readBufferSize) 
        {
            _flags = PipeSessionMsgFlags.UNKNOWN;
        }
        #endregion

        #region Public_Properties
        public PipeSessionMsgFlags MsgFlags 
        {
            get => _flags;
        }
        #endregion

        #region Public_Methods
        public override PipeAPIResultCode OnReceiveData(ref PipeAsyncState state)
        {
            PipeAPIResultCode _rc = PipeAPIResultCode.SUCCESS;
            
            try 
            {
                // Message on pipe should be formatted as Json so that it can be 
                // parsed into a dictionary as easily as possible
                state.flags = PipeSessionState.READING;
                Dictionary<string, object> _message;
                // Each read must hold one whole ASCII JSON object, such as
                // {"Version":1,"MessageRequest":"shutdown"}; a missing key throws
                // KeyNotFoundException, which lands in the catch.
                _message = JsonSerializer.Deserialize<Dictionary<string, object>>
                (Encoding.ASCII.GetString(state.buffer, 0, state.bytesRead));
                   
                // Values arrive as JsonElement, whose ToString gives the number text or the string
                // value, so both 1 and "1" are read as 1.
                if (Convert.ToInt32(_message["Version"].ToString()) == 1) 
                {
                    string _messageRequest;
                    // Upper-casing lets the request match regardless of case, so shutdown and
                    // Shutdown both count.
                    _messageRequest = _message["MessageRequest"].ToString().ToUpper();
                    if (_messageRequest == "SHUTDOWN") 
                    {
                        Logger.Info("Pipe Session received Shutdown request...");
                        // These flags replace READING; PipeInitializer's poll loop checks only for
                        // SHUTDOWN.
                        state.flags = PipeSessionState.SHUTDOWN | PipeSessionState.ERROR;
                        Core.PortRedirectionFileStream.DisposeDomainListFileStream();
                    } 
                    else if (_messageRequest == "PREPUNINSTALL") 
                    {
                        Logger.Info("Pipe Session received Prepare for uninstall request...");
                        _flags = PipeSessionMsgFlags.PREP_FOR_UNINSTALL;
                        state.flags = PipeSessionState.SHUTDOWN | PipeSessionState.ERROR;
                        Core.PortRedirectionFileStream.DisposeDomainListFileStream();
                    }
                }
            }
            catch (Exception e) 
            {
                state.flags = PipeSessionState.ERROR;
                Console.WriteLine($"Exception occurred: {e.Message}");
                _rc = PipeAPIResultCode.PIPE_READ_ERROR;
            }

            return _rc;
        }
        #endregion
    }
}
