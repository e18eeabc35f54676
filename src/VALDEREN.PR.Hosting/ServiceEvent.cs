using HSIPCAPI;
using NLog;
using VALDEREN.Common;
using VALDEREN.PR.Core;

namespace VALDEREN.PR.Hosting
{
    /// <summary>
    /// The service's life-cycle handlers (HostingService events, and the console run): it owns the pipe IPC
    /// server through which an installer sends Shutdown and PrepUninstall.
    /// </summary>
    public class ServiceEvent
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private PRSPipeServerMngr _pipeServerMngr;

        /// <summary>The name of the service's pipe (\\.\pipe\VALDERENPRSPipe on Windows).</summary>
        public static string PipeName { get; set; } = "VALDERENPRSPipe";

        public void CreatePipeIPCServer(object sender)
        {
            Logger.Info($"Creating the pipe IPC server '{PipeName}'.");
            // Failure is only logged: the service runs on without the pipe, and ServiceStopping
            // then skips Shutdown.
            PipeInitializer.CreateInstance(PipeName, sender, out _pipeServerMngr);
            if (_pipeServerMngr == null)
            {
                Logger.Error($"The pipe IPC server '{PipeName}' could not be created.");
            }
        }

        /// <summary>
        /// Reading DomainListFileStream here opens the file, creating it and its folder if absent.
        /// </summary>
        public void ServiceStarted(object sender)
        {
            // Hold the trusted-domain list file open while the service runs.
            Logger.Info($"Service started; domain list file {PortRedirectionFileStream.DomainListFileStream.Name}.");
        }

        public void ServiceStopping(object sender)
        {
            Logger.Info("Service stopping: shutting the pipe IPC server down.");
            _pipeServerMngr?.Shutdown();
        }

        public void ServiceStopped(object sender)
        {
            // MsgFlags reaches PREP_FOR_UNINSTALL only through a PrepUninstall session; a null
            // manager skips the deletion.
            if (_pipeServerMngr?.MsgFlags == PipeSessionMsgFlags.PREP_FOR_UNINSTALL)
            {
                Logger.Info("Service stopped to be uninstalled: deleting the domain list file.");
                // The pipe request already released the file, so this getter reopens it before the
                // delete.
                FileOperations.DeleteFile(PortRedirectionFileStream.DomainListFileStream);
            }
            // Disposal comes after the delete, because the getter above may have reopened the
            // file.
            PortRedirectionFileStream.DisposeDomainListFileStream();
            Logger.Info("Service stopped.");
        }
    }
}
