using System;
using System.Linq;
using System.Threading;
using System.IO.Pipes;
using System.Diagnostics;
using NLog;	
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;


namespace HSIPCAPI
{
    /// <summary>
    /// Description of PipeServer.
    /// </summary>
    public class PipeServer
    {
        /// <summary>
        /// A new server stream is created for each connection and closed after that connection
        /// ends.
        /// </summary>
        private NamedPipeServerStream _npssObj;

        
        private bool _isRunning;
        private ManualResetEvent _resetSignal;
        private string           _pipeName;

        private PipeSession _activeSession;

        /// <summary>
        /// Maximum amount of incoming connections to supported for a pipe
        /// </summary>
        private int _numThreads;

        /// <summary>
        /// Servers Read buffer size.
        /// </summary>
        private int _readBufferSize = 16384;

        /// <summary>
        /// Server Write buffer size.
        /// </summary>
        private int _writeBufferSize = 16384;
        
        
        public OnCreatePipeServerSessionInstanceDelegate OnCreatePipeServerSession;
        
        /// <summary>
        /// OnProccessDelegate is required for this module to start successfully. This is the callback the API gives
        /// the client to use to handle the creation of the related pipe server session.
        /// </summary>
        public OnProcessSessionDelegate OnProcessSession;

        public OnBeforePipeServerShutdownDelegate OnBeforePipeServerShutdown;

        public OnAfterPipeServerShutdownDelegate OnAfterPipeServerShutdown;


        public PipeServer(string pipeName, int numThreads)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new PipeAPIException("Invalid Pipe Name argument", PipeAPIResultCode.INVALID_ARGUMENT);
            }

            // Only zero is rejected here.
            if (numThreads == 0)
            {
                throw new PipeAPIException("Invalid thread number count", PipeAPIResultCode.INVALID_ARGUMENT);
            }

            this._activeSession = null;
            this._pipeName = pipeName;
            this._numThreads = numThreads;
            this._resetSignal = null;
            this._isRunning = false;

        }



        public bool IsRunning
        {
            get { return _isRunning; }
        }
        /// <summary>
        /// Starts the pipe server instance.
        /// </summary>
        public PipeAPIResultCode StartListener()
        {
            PipeAPIResultCode pres = PipeAPIResultCode.SUCCESS;

            try
            {
                if (OnCreatePipeServerSession == null)
                {
                    throw new PipeAPIException("No delegate assigned for OnCreatePipeServerSession. Pipe Server Session management misconfigured", PipeAPIResultCode.INTERNAL_ERROR);
                }

                if (OnProcessSession == null)
                {
                    throw new PipeAPIException("No delegeate assigned fo OnProcessSession. Pipe Server Session management misconfigured");
                }

                {

                _isRunning = true;
                LogManager.GetCurrentClassLogger()?.Info(string.Format("Thread[{0}] Started listening for pipe connections.", Process.GetCurrentProcess().Threads[0].Id));

                while (_isRunning) 
                {   
                    // A new event per connection. Both the connect callback and Shutdown set it,
                    // so WaitOne returns on a client or a shutdown request.
                    _resetSignal = new ManualResetEvent(false);
                    // Catches a shutdown that arrived before this event existed, since setting the
                    // old event would not wake this wait.
                    if (!_isRunning) break;

                    // The following creates a security entity that allows administrators (and the system account) to
                    // open a connection to the named pipe server.
                    // Pipe ACLs and message mode exist only on Windows: elsewhere the pipe is a byte stream without ACL.
                    PipeSecurity ps = null;
                    if (OperatingSystem.IsWindows())
                    {
                    ps = new PipeSecurity();
                    PipeAccessRule par = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
                    ps.AddAccessRule(par);
                    }




                    // Sharing _numThreads as the instance limit lets that many PipeServer threads
                    // listen on the same pipe name at once.
                    _npssObj = NamedPipeServerStreamConstructors.New(_pipeName, 
                                    PipeDirection.InOut, 
                                    _numThreads,
                                    OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte, 
                                    PipeOptions.Asynchronous,
                                    _readBufferSize, 
                                    _writeBufferSize, 
                                    ps, 
                                    HandleInheritability.None);

                    IAsyncResult bwcAsync = _npssObj.BeginWaitForConnection(new AsyncCallback(_=> { _resetSignal.Set(); return; }), null);
                    _resetSignal.WaitOne();

                    // Completion means a client connected. Otherwise the event was set by
                    // Shutdown.
                    if (bwcAsync.IsCompleted)
                    {
                        _npssObj.EndWaitForConnection(bwcAsync);

                        // We may need to check _isRunning state variable and exit accordingly if we received a signal to end current execution.
                        // But we don't want force a abort of current connection!!!
                        if (_isRunning)
                        {
                            LogManager.GetCurrentClassLogger()?.Debug("Handle Connection.");

                            PipeAPIResultCode inRes = PipeAPIResultCode.SUCCESS;
                            PipeSession actSession = null;

                            
                            // The delegate must return SUCCESS and a non-null session, or the
                            // connection is dropped.
                            inRes = OnCreatePipeServerSession.Invoke(_npssObj, out actSession);

                            if (inRes != PipeAPIResultCode.SUCCESS || actSession == null)
                            {
                                LogManager.GetCurrentClassLogger()?.Warn(string.Format("Failed to create a object to handle the pipe session. Error Code {0}", inRes));
                            }
                            else
                            {
                                // Published so Shutdown on another thread can end this session.
                                // The session runs on this thread, and no new client is accepted
                                // here until it returns.
                                _activeSession = actSession;
                                inRes = OnProcessSession(this, actSession);
                                if (inRes != PipeAPIResultCode.SUCCESS)
                                {
                                    LogManager.GetCurrentClassLogger()?.Warn(string.Format("Failed to successfully process the Pipe Session. Error Code {0}", inRes));

                                }

                                _activeSession = null;
                            }
                        }
                        else
                        {
                            LogManager.GetCurrentClassLogger()?.Info("Shutting down...");
                        }


                    }

                    else
                    {
                        if (!_isRunning && bwcAsync.AsyncWaitHandle.GetType() == typeof(ManualResetEvent))
                        {
                            LogManager.GetCurrentClassLogger()?.Info("Shutting down...");

                        }
                        else
                        {
                            LogManager.GetCurrentClassLogger()?.Warn(string.Format("Unexcepted event occurred {0}.", bwcAsync.AsyncWaitHandle));

                        }
                    }

                    // We don't want active clients to block the access to pipe, but we do want to give clients a chance to 
                    // send a final request. Maybe to write out any last state of the client to file or database?
                    if (_npssObj.IsConnected) _npssObj.Disconnect();
                    // The disconnect above and this close release the pipe instance so the next
                    // iteration can create another under the same name.
                    _npssObj.Close();
                }

                }

            }

            catch (Exception ex)
            {
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    pres = ((PipeAPIException)ex).ReturnCode;
                }

                if (pres == PipeAPIResultCode.SUCCESS)
                {
                    pres = PipeAPIResultCode.EXCEPTION;
                }

                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
                // Any exception ends the listen loop. The caller gets the mapped result code, with
                // EXCEPTION when no specific code applies.
                _npssObj?.Dispose();
            }

            return pres;
        }

        private void _shutDown(IAsyncResult f)
        {
            _resetSignal.Set();
        }


        /// <summary>
        /// Called from within a Pipe button when PipeServer State Change is requested.
        /// Method is expected to execute on a separate thread from the active pipe server.
        /// </summary>
        public void Shutdown()
        {
            // A no-op until StartListener has created its first event. Shutting down twice does
            // nothing, because _isRunning is already false.
            if (_isRunning && _resetSignal != null)
            {
                if (OnBeforePipeServerShutdown != null)
                {
                    OnBeforePipeServerShutdown(this);
                }

                if (_activeSession != null)
                {
                    _activeSession.Shutdown();

                }

                // Cleared before the event is set, so the woken loop sees false and exits instead
                // of listening again.
                _isRunning = false;
                _resetSignal.Set();

                if (OnAfterPipeServerShutdown != null)
                {
                    OnAfterPipeServerShutdown(this);
                }

            }
                       
        }
    }


}
