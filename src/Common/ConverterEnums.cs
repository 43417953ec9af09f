/*
 * Holds the log type that EventLogHelper.WriteEventLog turns into an entry type.
 */
namespace Zalrivex.Skyline.Converter.Common
{
	public static class ConverterEnums
	{
		public enum ErrLogType
		{
			SystemError
		}
	}
}
