using System;
using System.Net;
using System.Net.Mail;

namespace Zalrivex.Skyline.Converter.Common
{
	public static class EmailHelper
	{
		/// <summary>
		/// Sends one mail; a failure is logged rather than thrown, since the scheduler's tick does not catch.
		/// </summary>
		public static void SendMessage(string smtpAddress, string username, string password, string to, string from, string subject, string message)
		{
			try
			{
				using (var client = new SmtpClient(smtpAddress))
				{
					client.Credentials = new NetworkCredential(username, password);
					client.Send(from, to, subject, message);
				}
			}
			catch (Exception ex)
			{
				DebugHelper.LogMessage("!! SendMessage: Unable to send the email to " + to + " - " + ex.Message, "SchedulerService.txt");
			}
		}
	}
}
