/*
 * Reads the version string stored in a file's version resource.
 */
using System.Diagnostics;

namespace Diagnostics
{
	internal static class FileHelper
	{
		internal static string GetFileVersion(string fileName)
		{
			return FileVersionInfo.GetVersionInfo(fileName).FileVersion;
		}
	}
}
