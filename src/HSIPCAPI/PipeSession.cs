using NLog;
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;

namespace HSIPCAPI
{
    /// <summary>
    /// Each hook reports its outcome as a PipeAPIResultCode; the factory hands the new session back
    /// through the out parameter.
    /// </summary>
    public delegate PipeAPIResultCode OnCreatePipeServerSessionInstanceDelegate(NamedPipeServerStream inSrvStream, out PipeSession outPipeSession);
    public delegate PipeAPIResultCode OnProcessSessionDelegate(in PipeServer server, in PipeSession inSession);
    public delegate PipeAPIResultCode OnBeforePipeServerShutdownDelegate(in PipeServer server);
    public delegate PipeAPIResultCode OnAfterPipeServerShutdownDelegate(in PipeServer server);

    /// <summary>
    /// Description of PipeSession.
    /// </summary>
    public abstract class PipeSession
    {
        /// <summary>
        /// The stream every read is issued on. The constructors set it and reject null, so it is
        /// never null afterwards.
        /// </summary>
        private NamedPipeServerStream _pipeSrv;

        /// <summary>
        /// Keep track of the data size reading size per each callback
        /// </summary>
        private int _readSize;

        /// <summary>
        /// The state of the read in flight. ReadAsync replaces it with a new buffer for every read,
        /// so a buffer given to OnReceiveData is not overwritten by the next read.
        /// </summary>
        private PipeAsyncState _pipeState;


        /// <summary>
        /// Information on last pipe state for this given session. Might
        /// be better suited to each inherited session deal with this rather than
        /// trying to deal with this abstractly?
        /// </summary>
        private PipeAsyncState _lastPipeState;

        /// <summary>
        /// Determine if the pipe session is to remain active. Typically set by callback when
        /// all pipe transactions complete???
        /// </summary>
        private bool _isRunning;


        /// <summary>
        /// Provide notice that the pipe is server mode is waiting.
        /// </summary>
        private bool _readRespWaiting;

        /// <summary>
        /// Required OnReceive callback in-order to handle the incoming message form the server.
        /// </summary>
        /// <param name="state">Data provided for the reciever to handle.</param>
        /// <returns>Return Code</returns>
        public abstract PipeAPIResultCode OnReceiveData(ref PipeAsyncState state);
        #region constructors
        /// <summary>
        /// Null is rejected with INVALID_ARGUMENT. The default read size is 32768 bytes (32 KiB)
        /// per callback.
        /// </summary>
        public PipeSession(NamedPipeServerStream npssObj)
        {
            if (npssObj == null)
            {
                throw new PipeAPIException("The pipe server stream object is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
            }
            this._pipeSrv = npssObj;
            this._readRespWaiting = false;
            this._isRunning = true;
            this._readSize = 32768;
            this._lastPipeState = null;
        }

        /// <summary>
        /// readSize is used both as the buffer length and as the byte count of every BeginRead.
        /// </summary>
        public PipeSession(NamedPipeServerStream npssObj, int readSize)
        {
            if (npssObj == null)
            {
                throw new PipeAPIException("The pipe server stream object is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
            }
            this._pipeSrv = npssObj;
            this._readRespWaiting = false;
            this._isRunning = true;
            this._readSize = readSize;
        }
        #endregion

        #region local_method

        /// <summary>
        /// Prevent future calls to ReadAsync Callback Functions
        /// </summary>
        public bool IsRunning { get => _isRunning;}

        /// <summary>
        /// Provide chunks of data read off pipe socket. This should be updated to allow the developer to define the max chunk size read
        /// per pipe like InBuffer_Size???
        /// </summary>
        /// <returns></returns>
        public PipeAPIResultCode ReadAsync()
        {
            // SUCCESS is also returned when a read is already pending. In that case no new read is
            // started.
            PipeAPIResultCode pRes = PipeAPIResultCode.SUCCESS;

            try
            {
                // We don't want to double process on a read??? Possible but not likely with this enforcer
                // in place???
                if (!_readRespWaiting)
                {

                    _pipeState = new PipeAsyncState() { buffer = new byte[_readSize] };

                    // The flag must be set before BeginRead, because the callback can run and
                    // clear it before BeginRead returns.
                    _readRespWaiting = true;
                    _pipeSrv.BeginRead(_pipeState.buffer, 0, _readSize, new AsyncCallback(PipeReadCallback), _pipeState);
                
                }

            }

            catch (Exception ex)
            {
                // This is an exact type match, so a subclass of PipeAPIException is reported as
                // EXCEPTION.
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    pRes = ((PipeAPIException)ex).ReturnCode;
                }

                // A PipeAPIException that carries SUCCESS is still reported as a failure.
                if (pRes == PipeAPIResultCode.SUCCESS)
                {
                    pRes = PipeAPIResultCode.EXCEPTION;
                }

                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
            }

            return pRes;
        }

        /// <summary>
        /// Runs when the read completes, not on the thread that called ReadAsync.
        /// </summary>
        private void PipeReadCallback(IAsyncResult ar)
        {
            int numBytes = 0;

            // Protect against completion with a possible disconnected client.
            if (_pipeSrv.IsConnected && _pipeSrv.CanRead)
            {
                // EndRead is skipped for a disconnected client. numBytes then stays 0, which takes
                // the 0-byte branch and stops the session.
                numBytes = _pipeSrv.EndRead(ar);
            }
            if (ar.IsCompleted)
            {

                if (numBytes > 0)
                {
                    PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;

                    PipeAsyncState psa = (PipeAsyncState)ar.AsyncState;
                    psa.bytesRead = numBytes;
                    // The state is passed by ref. Whatever object the handler leaves in psa is the
                    // one whose flags are checked and which is kept as the last state. A failing
                    // result is only logged; only the flags decide whether the session ends.
                    res = this.OnReceiveData(ref psa);
                    if (res != PipeAPIResultCode.SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Error(String.Format("OnReceived failed. Error Code: {0}", res));
                    }

                    if (psa.flags.HasFlag(PipeSessionState.SESSION_END) || psa.flags.HasFlag(PipeSessionState.SHUTDOWN) || psa.flags.HasFlag(PipeSessionState.ERROR))
                    {
                        LogManager.GetCurrentClassLogger()?.Warn(String.Format("Marking session for termination. State Flag {0}", PipeSessionState.SESSION_END));
                        // _readRespWaiting stays true here, so any later ReadAsync call starts no
                        // read.
                        this._isRunning = false;
                    }
                    else
                    {
                        // We don't want to exit the loop on our end until the client decides it.
                        _readRespWaiting = false;
                    }

                    _lastPipeState = psa;

                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Warn("0 byte read from client encountered.");
                    // A 0-byte read also leaves _readRespWaiting set, so no further reads are
                    // issued.
                    this._isRunning = false;
                }
                
            }

            else
            {
                // This branch is reached only when the result reports it is not completed. It only
                // logs.
                if (!_isRunning && ar.AsyncWaitHandle.GetType() == typeof(ManualResetEvent))
                {
                    LogManager.GetCurrentClassLogger()?.Info("Shutting down...");

                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Warn(String.Format("Unexcepted event occurred {0}.", ar.AsyncWaitHandle.ToString()));

                }
            }

            // Exit the async thread completion...
        }


        /// <summary>
        /// Requested from external area in-order to properly exit a session.
        /// </summary>
        public void Shutdown()
        {
            // Only clears the flag. A pending read is not cancelled, and ReadAsync does not check
            // it; IsRunning is for callers to poll.
            _isRunning = false;
        }

        /// <summary>
        /// Null until a read that returned data has completed.
        /// </summary>
        public PipeAsyncState LastAsyncPipeState => _lastPipeState;
    }


    #endregion

}
