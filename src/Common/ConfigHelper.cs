/*
 * Reads one appSettings value by key; a missing key gives null.
 */
using System.Configuration;

namespace Zalrivex.Skyline.Converter.Common
{
	public static class ConfigHelper
	{
		public static string GetString(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}
	}
}
