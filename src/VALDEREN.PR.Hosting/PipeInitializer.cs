/*
 * Starts a named-pipe server for the hosting process and wires its callbacks. CreateInstance
 * builds a PRSPipeServerMngr whose create-server delegate makes each session a
 * PipeSessionMsgHandler and polls it while it runs; on a SHUTDOWN state it copies the session's
 * message flags to the manager and shuts the server down. After shutdown the sender decides what
 * happens next: a HostingService that is not already stopping is stopped, and any other sender
 * cancels the token given earlier to SeedCancellationToken. Errors come back as a result code with
 * a null manager, not as exceptions.
 */
using System;
using System.Threading;
using System.IO.Pipes;
using System.ServiceProcess;

using NLog;

using HSIPCAPI;

namespace VALDEREN.PR.Hosting
{
    public class PipeInitializer
    {
        #region Fields
        /// <summary>
        /// Shared by every manager this class creates and read only in the after-shutdown callback,
        /// so SeedCancellationToken must run before the server shuts down for the cancel to happen.
        /// </summary>
        private static CancellationTokenSource _cancelToken = null;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion
        
        #region Public Methods
        public static void SeedCancellationToken(ref CancellationTokenSource token) {
            _cancelToken = token;
        }

        public static PipeAPIResultCode CreateInstance(string pipeName, object sender, out PRSPipeServerMngr outPipeMngr)
        {
            PipeAPIResultCode _rc = PipeAPIResultCode.SUCCESS;
            
            // Return Value (of sorts)
            PRSPipeServerMngr pMngr = null;

            try
            {
                // Tout ou rien
                if (string.IsNullOrWhiteSpace(pipeName))
                {
                    // Both argument checks throw into the catch below, which turns the
                    // PipeAPIException code, here INVALID_PARAMETER, into the return value.
                    throw new PipeAPIException("The pipe Name argument is invalid", 
                        PipeAPIResultCode.INVALID_PARAMETER);
                }

                // Tout ou rien
                if (sender == null)
                {
                    throw new PipeAPIException("The sender object argument is invalid", 
                        PipeAPIResultCode.INVALID_PARAMETER);
                }


                pMngr = new PRSPipeServerMngr();
                pMngr.OnServerWaitCompleted = delegate (in PipeServerMngr psmngr, int numOfThreads) 
                {
                    Logger.Info($"Pipe Server '{psmngr.PipeName}' shutdown. Number of threads joined {numOfThreads}.");
                    return;
                };

                // The manager calls this to build its server; the delegates capture sender and
                // pMngr, so each server stays bound to the arguments of this CreateInstance call.
                pMngr.OnCreatePipeServer = 
                    delegate (in string pName, int numThreads, out PipeServer oPipeServer)
                    {
                        // I want the delegates to be object level but not 
                        // based on the existence of a PipeServerMngr object
                        PipeAPIResultCode _retVal = PipeAPIResultCode.SUCCESS;

                        // Delegate passed in to create the PipeServer object 
                        oPipeServer = new PipeServer(pName, numThreads);
                        oPipeServer.OnCreatePipeServerSession = delegate (NamedPipeServerStream npss, out PipeSession outps) 
                        {
                            outps = new PipeSessionMsgHandler(npss);
                            return PipeAPIResultCode.SUCCESS;
                        };

                        // OnBeforePipeShutdown
                        oPipeServer.OnBeforePipeServerShutdown = delegate (in PipeServer ps) 
                        {
                            return PipeAPIResultCode.SUCCESS;
                        };

                        // OnAfterPipeServerShutdown
                        oPipeServer.OnAfterPipeServerShutdown = delegate (in PipeServer ps) 
                        {
                            // This is an exact type comparison, so a class derived from
                            // HostingService takes the else branch.
                            if (sender.GetType() == typeof(HostingService)) 
                            {
                                Logger.Info($"HOSTING SERVICE {((HostingService)sender).IsServiceStopping}");
                                if (!((HostingService)sender).IsServiceStopping)
                                {
                                    ThreadStart _threadDelegate = delegate () 
                                    {
                                        Logger.Info("Raising stop request...");
                                        ((HostingService)sender).Stop();
                                    };
    
                                    // Stop runs on its own thread so that this callback returns
                                    // without waiting for the service to stop.
                                    var _thread = new Thread(_threadDelegate);
                                    _thread.Start();
                                }
                            } 
                            else 
                            {
                                // Without a seeded token nothing is cancelled and only the log
                                // line is written.
                                if (_cancelToken != null) {
                                    _cancelToken.Cancel();
                                }
                                Logger.Info("WEBHOST");
                            }
                            
                            return PipeAPIResultCode.SUCCESS;
                        };

                        oPipeServer.OnProcessSession = delegate (in PipeServer psrv, in PipeSession ps) 
                        {
                            // Polls the session every 250 ms until it stops running.
                            while (ps.IsRunning) 
                            {
                                ps.ReadAsync();
                                Thread.Sleep(250);
                            }

                            // A null last state compares false, so a session that ends without a
                            // recorded SHUTDOWN flag leaves the server running.
                            if (ps.LastAsyncPipeState?.flags.HasFlag(PipeSessionState.SHUTDOWN) == true)
                            {
                                // The cast holds because OnCreatePipeServerSession above creates
                                // only PipeSessionMsgHandler sessions; this passes
                                // PREP_FOR_UNINSTALL or UNKNOWN to the manager.
                                pMngr.MsgFlags = ((PipeSessionMsgHandler)ps).MsgFlags;
                                psrv.Shutdown();
                            }

                            return PipeAPIResultCode.SUCCESS;

                        };

                        return _retVal;
                    };
    
                Console.WriteLine(pipeName);
                _rc = pMngr.StartPipeServer(pipeName, 1);
            } 
            catch (Exception e)
            {
                Logger.Error($"Exception occurred whilst attempting to create pipe manager. Error Message: {e.Message}");
                pMngr = null; 
                // A PipeAPIException keeps its own code; any other exception becomes EXCEPTION.
                _rc = (e as PipeAPIException)?.ReturnCode ?? PipeAPIResultCode.EXCEPTION;
            }
            finally 
            {
                // out parameter
                outPipeMngr = pMngr;
            }
            
            // When the catch ran, outPipeMngr is null, so callers must check the code before using
            // it.
            return _rc;
        }
        #endregion
    }
}
