/*
 * Starts a chosen number of listener threads for one pipe name. Each thread builds a PipeServer
 * through the caller-supplied OnCreatePipeServer factory, registers it, and then blocks inside its
 * StartListener. Call order: assign OnCreatePipeServer, call StartPipeServer, later call Shutdown
 * (which asks every registered server to stop), then call WaitForServer, which joins the threads
 * and fires OnServerWaitCompleted. Worker threads add to the server list under a lock. The thread
 * list is filled and drained by the methods the caller invokes.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace HSIPCAPI
{
    /// <summary>
    /// Receives the manager and the number of threads that WaitForServer waited on, which is 0 when
    /// none had been started.
    /// </summary>
    public delegate void OnServerWaitCompletedDelegate(in PipeServerMngr pSrvMngr, int numOfThreads);
    /// <summary>
    /// Factory that must return SUCCESS and a PipeServer through the out parameter. Any other code
    /// stops that worker thread before it listens.
    /// </summary>
    public delegate PipeAPIResultCode OnCreatePipeServerInstanceDelegate(in string pipeName, int numThreads, out PipeServer outPipeServer);


    public class PipeServerMngr
    {

        #region local_members
        /// <summary>
        /// Stays null until the first StartPipeServer call. WaitForServer removes each thread once
        /// it has been joined.
        /// </summary>
        private List<Thread>     _activeServerThreads;
        /// <summary>
        /// Filled from worker threads, so every addition goes through _pipeServersLock.
        /// </summary>
        private List<PipeServer> _pipeServers;
        private String _pipeName;
        private readonly object _pipeServersLock = new object();

        #endregion

        
        #region PipeAPI Delegates
        /// <summary>
        /// Required: StartPipeServer returns INTERNAL_ERROR while this is null.
        /// </summary>
        public OnCreatePipeServerInstanceDelegate OnCreatePipeServer;
        public OnServerWaitCompletedDelegate OnServerWaitCompleted;

        #endregion



        #region Constructor_Description
        /// <summary>
        /// Description of PipeServerMngr.
        /// </summary>
        public PipeServerMngr()
        {
            this._activeServerThreads = null;
            this._pipeServers = null;
            this.OnCreatePipeServer = null;   
        }
        #endregion

        /// <summary>
        /// The name used by the most recent StartPipeServer call.
        /// </summary>
        public string PipeName { get => _pipeName;}

        #region API_Methods


        /// <summary>
        /// Instantiates a new named pipe managed as a separate thread and start the pipe server operation.
        /// </summary>
        /// <param name="pipeName">Defines the pipe name. Must create seperate instance for each individual pipe creation.</param>
        /// <param name="numThreads">Number of the maximum threads supported for a given pipe.</param>
        public PipeAPIResultCode StartPipeServer(string pipeName, int numThreads)
        {
            // The worker lambdas capture pRes and may overwrite it with a failure code. Only a
            // write made before this method returns can change the result.
            PipeAPIResultCode pRes = PipeAPIResultCode.SUCCESS;
            Thread newServerInstance = null;

            try
            {

                if (string.IsNullOrWhiteSpace(pipeName))
                {
                    throw new PipeAPIException("Invalid Pipe Name argument", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                // Only zero is rejected; a negative count passes and the loop below starts no
                // threads.
                if (numThreads == 0)
                {
                    throw new PipeAPIException("Invalid thread number count", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                if (OnCreatePipeServer == null)
                {
                    throw new PipeAPIException("No delegate assigned for OnCreatePipeServer. Pipe Server management object misconfigured", PipeAPIResultCode.INTERNAL_ERROR);
                }

                this._pipeName = pipeName;

                // Start listeners for the defined max thread limit provisioned per pipe.
                for (int i = 0; i < numThreads; i++)
                {
                    // Created on first use, so repeated StartPipeServer calls append to the same
                    // list.
                    if (_activeServerThreads == null)
                    {
                        _activeServerThreads = new List<Thread>();
                    }

                    try
                    {
                        // The lambda captures numThreads and pRes; the pipe name arrives as the
                        // Start argument.
                        newServerInstance = new Thread(objArg =>
                        {
                            PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;
                            string name = (string)objArg;
                            PipeServer ps = null;

                            if (string.IsNullOrWhiteSpace(name))
                            {
                                LogManager.GetCurrentClassLogger()?.Warn("Invalid Pipe Name argument");
                                pRes = PipeAPIResultCode.INTERNAL_ERROR;
                                return;
                            }

                            // Each server is given the same count as its instance limit. For
                            // example, numThreads 4 starts four threads, and each creates a server
                            // allowing up to four instances of the pipe.
                            res = OnCreatePipeServer(name, numThreads, out ps);
                            if (res != PipeAPIResultCode.SUCCESS)
                            {
                                LogManager.GetCurrentClassLogger()?.Warn("OnCreatePipeServer Failed. Error Code " + res);
                                pRes = res;
                                return;
                            }
                            // Several workers can reach this at the same time, so the lazy
                            // creation and the Add share one lock.
                            lock (_pipeServersLock)
                            {
                                if (_pipeServers == null)
                                {
                                    _pipeServers = new List<PipeServer>();
                                }

                                _pipeServers.Add(ps);
                            }
                            
                            // Blocks this thread for the server's whole lifetime, and the result
                            // code it returns is discarded.
                            ps.StartListener();
                        });

                        // The thread is recorded before it starts, so WaitForServer can see it
                        // even if it ends at once.
                        _activeServerThreads.Add(newServerInstance);
                        newServerInstance.Start(_pipeName);


                    }
                    catch (Exception ex)
                    {
                        // A failure to create or start one thread is logged, and the loop goes on
                        // to the next.
                        LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
                    }
                }


                // The pause gives workers time to run the factory and write a failure into pRes
                // before it is returned. A failure after this pause is only logged.
                Thread.Sleep(500);
            }

            catch (Exception ex)
            {
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    pRes = ((PipeAPIException)ex).ReturnCode;
                }

                if (pRes == PipeAPIResultCode.SUCCESS)
                {
                    pRes = PipeAPIResultCode.EXCEPTION;
                }

                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
            }

            return pRes;
        }

        /// <summary>
        /// Call to shutdown the given instance of the PipeServer instance.
        /// </summary>
        public void Shutdown()
        {
            LogManager.GetCurrentClassLogger()?.Info("Request to shutdown server manager");

            // Only servers whose workers have already registered them are stopped. The logged
            // count comes from the thread list, which can differ from the number of servers.
            if (_pipeServers?.Count > 0)
            {
                LogManager.GetCurrentClassLogger()?.Info(string.Format("Shutting down {0} Pipe Server{1}",
                                                            _activeServerThreads.Count, (_activeServerThreads.Count>1 ? "s.":".")));
                foreach (var server in _pipeServers)
                {
                    server.Shutdown();
                }
            }
        }

        /// <summary>
        /// Waits on the Active Server thread.
        /// </summary>
        public void WaitForServer()
        {
            int numOfThreads = 0;
            // numOfThreads keeps the starting count, since the list is emptied below.
            if (_activeServerThreads?.Count > 0)
            {
                numOfThreads = _activeServerThreads.Count;
                LogManager.GetCurrentClassLogger()?.Info(string.Format("Waiting on {0} Thread{1}", numOfThreads, numOfThreads > 1 ? "s." : "."));
                // Polls every thread with a 100 ms Join and removes each finished one without
                // advancing the index. For example, with three threads where the first has ended,
                // it is removed and index 0 then checks the former second thread. This returns
                // only after every listener has exited.
                while (_activeServerThreads.Count > 0)
                {
                    for (int i = 0; i < _activeServerThreads.Count;)
                    {
                        if (_activeServerThreads[i].Join(100))
                        {
                            _activeServerThreads.RemoveAt(i);
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
                LogManager.GetCurrentClassLogger()?.Info("All active server threads joined.");
            }
            else
            {
                LogManager.GetCurrentClassLogger()?.Info("No active pipe server threads.");
            }

            // Fires after waiting, including when no threads existed, in which case it receives 0.
            if (OnServerWaitCompleted != null)
            {
                OnServerWaitCompleted(this, numOfThreads);
            }
        }
        #endregion
    }
}
