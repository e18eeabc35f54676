using System.Diagnostics;

namespace CrossCutter
{
    /// <summary>
    ///     Version of the running hub, as written to the server-side operation log.
    /// </summary>
    public static class VersionInfo
    {
        public static string GetFileVersion()
        {
            // FileVersion is the Win32 file version resource, which can differ from
            // AssemblyVersion.
            return FileVersionInfo.GetVersionInfo(typeof(VersionInfo).Assembly.Location).FileVersion;
        }
    }
}
