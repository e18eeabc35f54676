/*
 * Returns the path that the NLog target named logfile writes to now, by rendering its FileName
 * layout at the current local time.
 */
using System;
using NLog;
using NLog.Targets;

namespace VALDEREN.Common;

public class Log
{
	public static string LogPath
	{
		get
		{
			FileTarget fileTarget = (FileTarget)LogManager.Configuration.FindTargetByName("logfile");
			LogEventInfo logEvent = new LogEventInfo
			{
				TimeStamp = DateTime.Now
			};
			return fileTarget.FileName.Render(logEvent);
		}
	}
}
