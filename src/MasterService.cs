/*
 * Runs as a Windows service that hands files from website upload folders to PDF converter nodes
 * recorded in a SQL database. OnStart reads settings and starts a background worker that waits for
 * the database. The worker's completion handler clears converter start times and the jobs table,
 * then starts a two-second timer. Each tick first checks converters, freeing finished ones,
 * removing stalled jobs and emailing alerts. It then scans every website's upload folder and
 * records files as jobs for a free converter. Settings, the database context and the alert flags
 * are shared fields read by these tick methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using Zalrivex.Skyline.Converter.Common;
using Timer = System.Timers.Timer;

namespace Zalrivex.Skyline.Converter.MasterService
{
	internal class MasterService : ServiceBase
	{
		/// <summary>
		/// Fires every 2000 ms once started; only the SQL completion handler starts it, after the
		/// database has been reached and cleared.
		/// </summary>
		private readonly Timer _timer1 = new Timer();
		/// <summary>
		/// Reloaded from the database on every tick.
		/// </summary>
		private List<SkylineWebsite> _skylineWebsites;

		/// <summary>
		/// Read from the NodeTimeOut setting in OnStart and passed to GetStalledJobs on each tick.
		/// </summary>
		private int _nodeTimeout;
		/// <summary>
		/// These settings are static so the static SendEmail can read them.
		/// </summary>
		private static string _smtpAddress;
		private static string _smtpUsername;
		private static string _smtpPassword;
		private static string _emailFrom;
		/// <summary>
		/// Null when the EmailTo setting is empty, which makes SendEmail log instead of sending.
		/// </summary>
		private static string[] _emailTo;
		private static string _instance;
		private static string _username;
		private static string _password;
		private static string _connectionString;
		/// <summary>
		/// Runs the database wait off the start thread, so OnStart returns without waiting for the
		/// connection.
		/// </summary>
		BackgroundWorker bw = new BackgroundWorker();
		/// <summary>
		/// Alert flags that hold one email per outage; CheckPdfConverters sets and clears them.
		/// </summary>
		private static bool _noAvailablePdfConverterMessageSent;
		private static bool _noPdfConverterConfiguredMessageSent;
		/// <summary>
		/// Number of websites found on the current tick; CheckUploadFolder reads it to limit
		/// assignments when there is more than one.
		/// </summary>
		private static int websiteCount;
        /// <summary>
        /// Created with the parameterless constructor here and replaced in the completion handler;
        /// the timer starts only after that, so ticks use the connection-string context.
        /// </summary>
        private EntitiesModel dbContext = new EntitiesModel();
		private IContainer components;


		public MasterService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			// Settings are loaded into the fields before the worker starts, since every later step
			// reads them.
			_smtpAddress = ConfigHelper.GetString("SmtpAddress");
			_smtpUsername = ConfigHelper.GetString("StmpUsername");
			_smtpPassword = ConfigHelper.GetString("StmpPassword");
			_emailFrom = ConfigHelper.GetString("EmailFrom");

			_instance = ConfigHelper.GetString("SQLinstance");
			_username = ConfigHelper.GetString("SQLusername");
			_password = ConfigHelper.GetString("SQLpassword");

			_emailTo = GetEmailList();
            _nodeTimeout = Properties.Settings.Default.NodeTimeOut;

			_timer1.Elapsed += Timer1Elapsed;
			_timer1.Interval = 2000;

			bw.DoWork += bw_ConnectToSql;
			bw.RunWorkerCompleted += bw_ConnectToSQLCompleted;

			// Targets the SkylineConverter catalog with the SQL login from settings; the worker
			// and the completion handler both use it.
			_connectionString = "data source=" + _instance + ";initial catalog=SkylineConverter;" +
				"persist security info=True;user id=" + _username + ";password=" + _password;
			bw.RunWorkerAsync(_connectionString);
		}

		/// <summary>
		/// Retries the server check once a second while it fails with an empty message. A non-empty
		/// message ends the loop at once; otherwise the loop stops when waitCount reaches 31, after
		/// 30 one-second sleeps. The message becomes the result, and the completion handler treats
		/// a non-empty result as an error, so a successful check must leave it empty.
		/// </summary>
		private void bw_ConnectToSql(object sender, DoWorkEventArgs e)
		{
			string connectionMessage = "timeout";
			int waitCount = 0;

			while (!DatabaseHelper.IsServerConnected(_connectionString, ref connectionMessage))

			{
				if (!String.IsNullOrEmpty(connectionMessage))
				{
					break;
				}
				waitCount++;
				if (waitCount > 30)
				{
					break;
				}
				System.Threading.Thread.Sleep(1000);
			}

			e.Result = connectionMessage;
		}

		/// <summary>
		/// Writes to both the event log and the text log, then ends the process, whenever the check
		/// returned a message or a reset step fails. Converter start times and then the jobs table
		/// are cleared before the timer starts, so the first tick sees no jobs from an earlier run.
		/// </summary>
		private void bw_ConnectToSQLCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			var res = e.Result.ToString();
			if (!String.IsNullOrEmpty(res))
			{
				EventLogHelper.WriteEventLog("Unable to connect to the SQL server: '" + _instance + "'. Error: " + res, "Skyline PDF Scheduler", ConverterEnums.ErrLogType.SystemError);
				ErrorLog("Unable to connect to the SQL server: '" + _instance + "'. Error: " + res, "Skyline PDF Scheduler");
				Environment.Exit(0);
			}

			try
			{
				// Binds the context to the connection string; every tick uses this instance.
				dbContext = new EntitiesModel(_connectionString);

				string result = String.Empty;
				if (!DatabaseHelper.ClearPdfConvertersStartTime(dbContext, ref result))
				{
					EventLogHelper.WriteEventLog("Error clearing the PDF Converter Start Times on the SQL server: '" + _instance + "'. Error: " + result, "Skyline PDF Scheduler", ConverterEnums.ErrLogType.SystemError);
					ErrorLog("Error clearing the PDF Converter Start Times on the SQL server: '" + _instance + "'. Error: " + result, "Skyline PDF Scheduler");
					Environment.Exit(0);
				}

				if (!DatabaseHelper.ClearJobsTable(dbContext, ref result))
				{
					EventLogHelper.WriteEventLog("Error clearing the Jobs Table on the SQL server: '" + _instance + "'. Error: " + result, "Skyline PDF Scheduler", ConverterEnums.ErrLogType.SystemError);
					ErrorLog("Error clearing the Jobs Table on the SQL server: '" + _instance + "'. Error: " + result, "Skyline PDF Scheduler");
					Environment.Exit(0);
				}

				DebugLog("*****************************************************");
				DebugLog("PDF Scheduler started " + DateTime.Now);
				DebugLog("*****************************************************");
				DebugLog("");
				_timer1.Start();
			}
			catch (Exception ex)
			{
				EventLogHelper.WriteEventLog("Error connecting to the SQL server: '" + _instance + "'. Error: " + ex.Message, "Skyline PDF Scheduler", ConverterEnums.ErrLogType.SystemError);
				ErrorLog("Error connecting to the SQL server: '" + _instance + "'. Error: " + ex.Message, "Skyline PDF Scheduler");
				Environment.Exit(0);
			}
		}

		protected override void OnStop()
		{
		}

		/// <summary>
		/// Stops the timer so a slow tick cannot overlap the next Elapsed event. Converters are
		/// checked before folders, so completed converters return to Ready and stalled jobs are
		/// removed before any new assignment.
		/// </summary>
		private void Timer1Elapsed(object sender, EventArgs e)
		{
			_timer1.Stop();

			try
			{
				CheckPdfConverters();

				// websiteCount is set here, before the folder scans read it.
				_skylineWebsites = DatabaseHelper.GetSkylineInstances(dbContext);
				websiteCount = _skylineWebsites.Count();
				foreach (var instance in _skylineWebsites)
				{
					CheckUploadFolder(instance);
				}
			}
			finally
			{
				// A tick that throws still starts the timer again, so polling goes on.
				_timer1.Start();
			}
		}

		/// <summary>
		/// Returns at once if the website is offline or no converter is free. Otherwise it fetches
		/// one free converter and uses it for every file in this folder.
		/// </summary>
		private void CheckUploadFolder(SkylineWebsite instance)
		{
			if (instance.Online == false)
			{
				return;
			}

			var node = DatabaseHelper.GetFreeConverter(dbContext);
			if (node == null)
			{
				return;
			}

			try
			{
				var sub_directory_info = new System.IO.DirectoryInfo(instance.UploadFolder);
				// Oldest files by last write time come first.
				var sub_files = (from f in sub_directory_info.GetFiles() orderby f.LastWriteTime select f).ToList();
				foreach (var file in sub_files)
				{
					// ignore 0 kb files
					if (file.Length == 0)
					{
						continue;
					}

					string filename = file.Name;
					int filelength = (int) file.Length;
				    try
					{
						// A name must be a GUID followed by an extension, and the extension keeps
						// its dot. For "a.b.pdf" the extension is ".pdf" and the Guid constructor
						// throws on "a.b". A name without a dot makes Substring throw. Either
						// error is logged by the inner catch and the next file is tried.
						var exten = filename.Substring(filename.LastIndexOf("."));
						var fileGuid = new Guid(filename.Substring(0, filename.LastIndexOf(".")));
						// Skips files that already have a job.
						if (DatabaseHelper.IsJobAssigned(dbContext, fileGuid))
						{
							continue;
						}

					    // Skips the file when the converter already holds a job.
					    if(DatabaseHelper.ConverterHasJob(node.PdfConverterId, dbContext))
					    {
					        continue;
					    }

						AssignJob(fileGuid, filename, exten, node, instance.SkylineInstanceId, filelength);
						// With more than one website, each website assigns at most one file per
						// tick; with a single website the loop goes on to the next file.
						if (websiteCount > 1)
						{
							return;
						}
					}
					catch (Exception ex)
					{
						ErrorLog("Error accessing the folder " + instance.UploadFolder + " - " + ex.Message, "CheckUploadFolder");
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog("Unable to access the folder " + instance.UploadFolder + " - " + ex.Message, "CheckUploadFolder");
			}
		}

		/// <summary>
		/// Saves a job that links the file to the converter with the Ready status, then marks the
		/// converter busy.
		/// </summary>
		private void AssignJob(Guid fileGuid, string filename, string exten, PdfConverter node, Guid skylineInstanceId, int fileLength)
		{
			var job = new Job();

			job.Guid = fileGuid;
			job.PdfConverterId = node.PdfConverterId;
			job.Filename = filename;
			job.FileSize = fileLength;
			job.FileExtn = exten;
			job.OriginalFilename = String.Empty;
			job.SkylineInstanceId = skylineInstanceId;
            // If no status is named Ready, FirstOrDefault yields the default id.
            var statusId = dbContext.Status.Where(s => s.Name == "Ready").Select(s => s.StatusId).FirstOrDefault();
			job.StatusId = statusId;
			job.SubmittedDate = DateTime.Now;

			DatabaseHelper.SaveObjectToDb(dbContext, job);
			DatabaseHelper.SetNodeToBusy(dbContext, node);
		}

		/// <summary>
		/// Runs three stages in order: converters reported complete are set back to Ready, stalled
		/// jobs are alerted on and removed, and then converter availability decides which alert, if
		/// any, is sent.
		/// </summary>
		private void CheckPdfConverters()
		{
			foreach (var converter in DatabaseHelper.GetCompletedConverters(dbContext))
			{
				var statusId = dbContext.Status.Where(s => s.Name == "Ready").Select(s => s.StatusId).FirstOrDefault();
                
                converter.StatusId = statusId;
				DatabaseHelper.SaveObjectToDb(dbContext, converter);
			}

			// A job counts as stalled after _nodeTimeout seconds; the default setting of 420
			// matches the "7 minutes" in the email text.
			var stalledJobs = DatabaseHelper.GetStalledJobs(dbContext, _nodeTimeout);
			// For each stalled job, an email and three log lines go out, the job's converter is
			// set offline and the job is removed.
			if (stalledJobs != null)
			{
				foreach (var job in stalledJobs)
				{
					SendEmail("Skyline has detected a system error", "Skyline has detected a system error. Customers will experience a delay in converting their documents to PDF. The Skyline PDF Converter Service on PC " + job.PdfConverter.Name +
						" has not responded for over 7 minutes. The Skyline PDF Converter service needs to be restarted. Please contact your IT department" +
						Environment.NewLine + "Document submission date: " + job.SubmittedDate + Environment.NewLine + "Document convertion Id: " + job.JobId);
					ErrorLog("Skyline has detected a system error. Customers will experience a delay in converting their documents to PDF. The Skyline PDF Converter Service on PC " + job.PdfConverter.Name +
						" has not responded for over 7 minutes. The Skyline PDF Converter service needs to be restarted. Please contact your IT department", "CheckPdfConverters");
					ErrorLog("Document submission date: " + job.SubmittedDate, "CheckPdfConverters");
					ErrorLog("Document convertion Id: " + job.JobId, "CheckPdfConverters");

					DatabaseHelper.SetConverterOffline(dbContext, job.PdfConverterId);
					DatabaseHelper.RemoveJob(dbContext, job.JobId);
				}
			}

			var availablePdfConverters = DatabaseHelper.IsAnyPdfConverterAvailable(dbContext);

			string serverName = Environment.MachineName;

			// A count of zero means no converters are configured at all; the method returns here,
			// before the all-offline check.
			if (availablePdfConverters.Count == 0)
			{
				// The flags allow one alert per outage instead of one every tick; they are reset only
				// once some converter is back online.
				if (!_noPdfConverterConfiguredMessageSent)
				{
					_noPdfConverterConfiguredMessageSent = true;
					SendEmail("No Skyline PDF Converters configured", "The Skyline PDF Scheduler was started on " + serverName + 
						" but no PDF Converters have been configured in the database SkylineConverter in " + _instance);
					ErrorLog("The Skyline PDF Scheduler was started on " + serverName +
						" but no PDF Converters have been configured in the database SkylineConverter in " + _instance, "CheckPdfConverters");
				}
				return;
			}
			if (availablePdfConverters.AllOffline == false)
            {
                _noAvailablePdfConverterMessageSent = false;
                _noPdfConverterConfiguredMessageSent = false;
                return;
            }

            // Every configured converter is offline here; the availability check's error message
            // is appended to the email.
            if (!_noAvailablePdfConverterMessageSent)
			{
				_noAvailablePdfConverterMessageSent = true;
				SendEmail("Skyline has detected a critical system error", "Skyline has detected a critical system error. Documents uploaded by users on the website " + _instance +
                    " will not be converted to PDF. To correct this fault all Skyline PDF Converter services will need to be restarted. Please contact your IT department" +
                    Environment.NewLine + Environment.NewLine + availablePdfConverters.ErrorMessage);
            
                ErrorLog("Skyline has detected a critical system error. Documents uploaded by users on the website " + _instance +
					" will not be converted to PDF. To correct this fault all Skyline PDF Converter services will need to be restarted. Please contact your IT department", "CheckPdfConverters");

                ErrorLog("Error message: " + availablePdfConverters.ErrorMessage, "CheckPdfConverters");
			}
		}

		/// <summary>
		/// Sends a separate message to each recipient, in list order.
		/// </summary>
		private static void SendEmail(string subject, string message)
		{
			if (_emailTo == null)
			{
				ErrorLog("No email receipient specified", "SendEmail");
				return;
			}
			foreach (var emailAddress in _emailTo)
			{
				EmailHelper.SendMessage(_smtpAddress, _smtpUsername, _smtpPassword, emailAddress, _emailFrom, subject, message);
			}
		}

		/// <summary>
		/// Splits the EmailTo setting on semicolons, so "x;y" gives two recipients and "x;y;" gives
		/// a third, empty entry. It returns null when the setting is empty.
		/// </summary>
		private static string[] GetEmailList()
		{
			string[] emailToList = null;

			string emailTo = ConfigHelper.GetString("EmailTo");

			if (String.IsNullOrEmpty(emailTo))
			{
				ErrorLog("No email receipient specified", "GetEmailList");
				return emailToList;
			}

			try
			{
				emailToList = emailTo.Split(';');
			}

			catch (Exception ex)
			{
				ErrorLog("Unexpected Error: " + ex.Message, "GetEmailList");
			}

			return emailToList;
		}

		/// <summary>
		/// Adds "!! " and the function name, and writes to the same file as DebugLog, so errors
		/// stand out among debug lines.
		/// </summary>
		private static void ErrorLog(string errorMessage, string function)
		{
			DebugHelper.LogMessage("!! " + function + ": " + errorMessage, "SchedulerService.txt");
		}

		private void DebugLog(string message)
		{
			DebugHelper.LogMessage(message, "SchedulerService.txt"); 
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The service name set here matches the name the installer registers.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = "MasterService";
		}
	}
}
