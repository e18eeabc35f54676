using System;
using System.Configuration;
using System.IO;

namespace VALDEREN.PR.Core
{
    /// <summary>
    /// Holds the encrypted trusted-domain list file open while the service runs, and lets it go for the
    /// uninstaller. The file is the appSetting "DomainListFile" or Resource.DomainListFileName in the
    /// common application data folder (VALDEREN/PRS).
    /// </summary>
    public static class PortRedirectionFileStream
    {
        private static readonly object FileStreamLock = new object();
        private static FileStream _domainListFileStream;

        /// <summary>
        /// An empty or missing appSetting falls back to the common application data path. Set this
        /// before the first DomainListFileStream read, because an open stream keeps its old path.
        /// </summary>
        public static string DomainListFilePath { get; set; } =
            ConfigurationManager.AppSettings["DomainListFile"] is string configured && configured.Length > 0
                ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALDEREN", "PRS", Resource.DomainListFileName);

        public static FileStream DomainListFileStream
        {
            get
            {
                lock (FileStreamLock)
                {
                    if (_domainListFileStream == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DomainListFilePath)));
                        // OpenOrCreate leaves an empty file on first run; FileShare.Read lets
                        // others read but not write while this handle is open.
                        _domainListFileStream = new FileStream(DomainListFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    }
                    return _domainListFileStream;
                }
            }
        }

        /// <summary>
        /// The next DomainListFileStream read reopens the file.
        /// </summary>
        public static void DisposeDomainListFileStream()
        {
            lock (FileStreamLock)
            {
                _domainListFileStream?.Dispose();
                _domainListFileStream = null;
            }
        }
    }
}
