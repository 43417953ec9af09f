using System;
using System.IO;

namespace Zalrivex.Skyline.Converter.Common
{
	public static class DebugHelper
	{
		private static readonly object _lock = new object();

		/// <summary>
		/// Appends a time-stamped line to the named file in the service's own folder.
		/// </summary>
		public static void LogMessage(string message, string fileName)
		{
			lock (_lock)
			{
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), DateTime.Now + " " + message + Environment.NewLine);
			}
		}
	}
}
