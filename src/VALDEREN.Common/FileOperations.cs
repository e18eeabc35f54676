/*
 * Shares one lazily created instance that reads an open FileStream's whole content or overwrites
 * it in place. DeleteFile closes and removes the file, then clears the instance so the next
 * GetInstance creates a new one.
 */
using System.IO;

namespace VALDEREN.Common;

public sealed class FileOperations
{
	private static readonly object instanceLock = new object();
	private static FileOperations instance = null;

	public static FileOperations GetInstance
	{
		get
		{
			lock (instanceLock)
			{
				if (instance == null)
				{
					instance = new FileOperations();
				}
				return instance;
			}
		}
	}

	public byte[] Read(FileStream fileStream)
	{
		byte[] content = null;
		// An empty file returns null, not an empty array.
		if (fileStream.Length > 0)
		{
			fileStream.Seek(0L, SeekOrigin.Begin);
			content = new byte[fileStream.Length];
			fileStream.Read(content, 0, (int)fileStream.Length);
		}
		return content;
	}

	public bool Write(byte[] encryptedData, FileStream fileStream)
	{
		bool result = false;
		if (fileStream != null && fileStream.Length > 0)
		{
			// Truncating first stops bytes from longer earlier content trailing after the new
			// data.
			fileStream.SetLength(0L);
		}
		if (fileStream != null)
		{
			fileStream.Write(encryptedData, 0, encryptedData.Length);
			fileStream.Flush();
			result = true;
		}
		return result;
	}

	public static void DeleteFile(FileStream fileStream)
	{
		string name = fileStream.Name;
		fileStream.Close();
		fileStream.Dispose();
		File.Delete(name);
		instance = null;
	}
}
