/*
 * Writes one entry to the Windows Application event log under the given source, registering that
 * source first when it does not exist yet.
 */
using System.Diagnostics;

namespace Zalrivex.Skyline.Converter.Common
{
	public static class EventLogHelper
	{
		public static void WriteEventLog(string message, string source, ConverterEnums.ErrLogType logType)
		{
			if (!EventLog.SourceExists(source))
			{
				EventLog.CreateEventSource(source, "Application");
			}
			// SystemError is the enum's only member, so every entry is written as an Error.
			EventLog.WriteEntry(source, message, logType == ConverterEnums.ErrLogType.SystemError ? EventLogEntryType.Error : EventLogEntryType.Information);
		}
	}
}
