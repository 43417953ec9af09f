/*
 * Runs the built MasterService.exe as a real process under mono-service and checks what it does
 * through the database, a fake SMTP server, its log file and its event log files. Each test starts
 * from empty Jobs, PdfConverters and SkylineWebsites tables. It seeds rows and files, calls Start
 * to write the service's config and launch it, and then waits for effects with WaitFor or fixed
 * sleeps. Dispose kills a running service and removes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LinqToDB;
using LinqToDB.Data;
using netDumbster.smtp;
using Xunit;
using Zalrivex.Skyline.Converter.Common;

namespace Zalrivex.Skyline.Converter.MasterService.Tests
{
	/// <summary>
	/// Runs the built service under mono-service against the database that setup.sh creates; rows and
	/// files stand in for the web sites and the converter nodes.
	/// </summary>
	public class MasterServiceTests : IDisposable
	{
		private readonly string _binDir = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// A separate folder for each test instance holds the site upload folders, the mono-service
		/// lock file and the event log files.
		/// </summary>
		private readonly string _work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		/// <summary>
		/// Uses the same user and password that Start writes as SQLusername and SQLpassword by
		/// default.
		/// </summary>
		private readonly EntitiesModel _db = new EntitiesModel("data source=localhost;initial catalog=SkylineConverter;user id=skyline;password=skyline");
		/// <summary>
		/// Random.Next excludes its upper bound, so the port is 20000 to 29999; Start points the
		/// service's mail settings at this port.
		/// </summary>
		private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start(new Random().Next(20000, 30000));
		private Process _service;

		public MasterServiceTests()
		{
			Directory.CreateDirectory(_work);
			// Status rows are kept, because both the tests and the service look status ids up by
			// name.
			_db.Jobs.Delete();
			_db.PdfConverters.Delete();
			_db.SkylineWebsites.Delete();
			// Deleted so that Log shows only what this test's service run wrote.
			File.Delete(LogFile);
		}

		public void Dispose()
		{
			// A service that already exited, as after a refused login, is not killed again.
			if (_service != null && !_service.HasExited)
			{
				Stop();
			}
			_smtp.Stop();
			_db.Dispose();
			Directory.Delete(_work, true);
		}

		[Fact]
		public void StartClearsJobsAndStartTimesThenPollsUntilSigterm()
		{
			var converter = AddConverter("Completed", true, DateTime.Now);
			_db.Insert(new Job { Guid = Guid.NewGuid(), PdfConverterId = converter, Filename = "a.pdf", FileExtn = ".pdf", OriginalFilename = "", SkylineInstanceId = Guid.NewGuid(), SubmittedDate = DateTime.Now });
			Start();
			// The converter begins Completed with a StartTime and a job, and the test expects the
			// service to reset it to Ready, clear its StartTime and empty Jobs.
			WaitFor(() => Converter(converter).StatusId == StatusId("Ready"));
			Assert.Null(Converter(converter).StartTime);
			Assert.Empty(_db.Jobs);
			Assert.Contains("PDF Scheduler started", Log);
			Stop();
		}

		[Fact]
		public void RefusedLoginEndsTheProcessAndSaysWhy()
		{
			Start(password: "wrong");
			// A wrong database password must end the process within 30 s instead of leaving it
			// polling.
			Assert.True(_service.WaitForExit(30000));
			Assert.Contains("!! Skyline PDF Scheduler: Unable to connect to the SQL server: 'localhost'. Error: Access denied", Log);
			// MONO_EVENTLOG_TYPE set in Start makes Mono write event log entries as files under
			// _work; Single requires exactly one such entry.
			var entry = File.ReadAllText(Directory.GetFiles(_work, "*.log", SearchOption.AllDirectories).Single());
			Assert.Contains("Source: Skyline PDF Scheduler", entry);
			Assert.Contains("Access denied", entry);
		}

		[Fact]
		public void InstallUtilRunsProjectInstaller()
		{
			// The second pass uninstalls; the trailing space in "/u " keeps the switch apart from
			// the exe name.
			foreach (var args in new[] { "", "/u " })
			{
				var run = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + args + "MasterService.exe") { WorkingDirectory = _binDir, UseShellExecute = false, RedirectStandardOutput = true });
				var output = run.StandardOutput.ReadToEnd();
				run.WaitForExit();
				Assert.Equal(0, run.ExitCode);
				Assert.Contains(args == "" ? "OnAfterInstall" : "OnAfterUninstall", output);
			}
		}

		[Fact]
		public void AssignsTheOldestGuidFileSkippingBadNamesAndTheNextOnceTheConverterCompletes()
		{
			var converter = AddConverter("Ready", true, null);
			var folder = AddSite();
			// The two badly named files, the empty file and the .docx surround the one file
			// expected first; the file ages in minutes set the order.
			AddFile(folder, "nodot", 5);
			AddFile(folder, "not-a-guid.pdf", 4);
			var first = AddFile(folder, Guid.NewGuid() + ".pdf", 3);
			AddFile(folder, Guid.NewGuid() + ".pdf", 2, "");
			var second = AddFile(folder, Guid.NewGuid() + ".docx", 1);
			Start();
			WaitFor(() => _db.Jobs.Any());
			var job = _db.Jobs.Single();
			// The 3-minute .pdf is the oldest file with a Guid name, and the older badly named
			// files were passed over.
			Assert.Equal(first, job.Filename);
			Assert.Equal(".pdf", job.FileExtn);
			Assert.Equal(StatusId("Ready"), job.StatusId);
			Assert.Equal(StatusId("Busy"), Converter(converter).StatusId);
			Assert.NotNull(Converter(converter).StartTime);
			// Exactly two "Error accessing the folder" lines are expected by the time the first
			// job exists.
			Assert.Equal(2, Regex.Matches(Log, "Error accessing the folder").Count);

			// What a converter node does when it has converted the file.
			File.Delete(Path.Combine(folder, first));
			_db.Jobs.Delete();
			_db.PdfConverters.Set(c => c.StatusId, StatusId("Completed")).Update();
			// The next job must be the .docx, so the 2-minute empty .pdf is expected to be passed
			// over as well.
			WaitFor(() => _db.Jobs.Any(j => j.Filename == second));
		}

		[Fact]
		public void PollingGoesOnAfterATickFails()
		{
			AddConverter("Ready", true, null);
			var folder = AddSite();
			Start();
			WaitFor(() => Log.Contains("PDF Scheduler started"));
			// Hiding the SkylineInstances table makes the service's site query fail for 4.5 s;
			// afterwards a new file must still get a job.
			_db.Execute("RENAME TABLE SkylineInstances TO SkylineInstancesAway");
			Thread.Sleep(4500);
			_db.Execute("RENAME TABLE SkylineInstancesAway TO SkylineInstances");
			AddFile(folder, Guid.NewGuid() + ".pdf", 1);
			WaitFor(() => _db.Jobs.Any());
		}

		[Fact]
		public void WithTwoSitesEachSiteGetsOneFilePerTick()
		{
			AddConverter("Ready", true, null);
			AddConverter("Ready", true, null);
			foreach (var folder in new[] { AddSite(), AddSite() })
			{
				AddFile(folder, Guid.NewGuid() + ".pdf", 2);
				AddFile(folder, Guid.NewGuid() + ".pdf", 1);
			}
			Start();
			// Two Ready converters and two sites with two files each: exactly two jobs are
			// expected.
			WaitFor(() => _db.Jobs.Count() == 2);
			// After a further 4.5 s there must still be only two jobs, one per site and one per
			// converter.
			Thread.Sleep(4500);
			var jobs = _db.Jobs.ToList();
			Assert.Equal(2, jobs.Count);
			Assert.Equal(2, jobs.Select(j => j.SkylineInstanceId).Distinct().Count());
			Assert.Equal(2, jobs.Select(j => j.PdfConverterId).Distinct().Count());
		}

		[Fact]
		public void StalledJobMailsEachRecipientTakesTheConverterOfflineAndDropsTheJob()
		{
			var converter = AddConverter("Ready", true, null);
			AddFile(AddSite(), Guid.NewGuid() + ".pdf", 1);
			Start("one@localhost;two@localhost");
			WaitFor(() => _db.Jobs.Any());
			// Moving every converter's StartTime back an hour makes the running job old enough to
			// be treated as stalled.
			_db.PdfConverters.Set(c => c.StartTime, DateTime.Now.AddHours(-1)).Update();
			WaitFor(() => !_db.Jobs.Any());
			Assert.False(Converter(converter).Online);
			WaitFor(() => Mails("Skyline has detected a system error").Length == 2);
			var mails = Mails("Skyline has detected a system error");
			// The semicolon-separated EmailTo value must give one mail per address, each naming
			// the converter's PC.
			Assert.Equal(new[] { "one@localhost", "two@localhost" }, mails.Select(m => m.ToAddresses.Single().Address).OrderBy(a => a));
			Assert.All(mails, m => Assert.Contains("PC " + Converter(converter).Name, m.Data));
		}

		[Fact]
		public void AvailabilityAlertsAreSentOncePerOutageAndRearmed()
		{
			const string critical = "Skyline has detected a critical system error";
			Start();
			// With no converters, one "none configured" mail is expected, and adding a converter
			// must not send it again.
			WaitFor(() => Mails("No Skyline PDF Converters configured").Length == 1);
			var converter = AddConverter("Ready", true, null);
			Thread.Sleep(4500);
			Assert.Single(Mails("No Skyline PDF Converters configured"));
			Assert.Empty(Mails(critical));

			SetOnline(converter, false);
			WaitFor(() => Mails(critical).Length == 1);
			Assert.Contains("PC " + Converter(converter).Name, Mails(critical)[0].Data);
			Thread.Sleep(4500);
			// A converter that stays offline must not be reported twice.
			Assert.Single(Mails(critical));

			SetOnline(converter, true);
			Thread.Sleep(4500);
			// After 4.5 s back online, going offline again must send a second critical mail.
			SetOnline(converter, false);
			WaitFor(() => Mails(critical).Length == 2);
		}

		[Fact]
		public void WithoutRecipientsAlertsGoOnlyToTheLog()
		{
			// An empty EmailTo must log both messages and send no mail at all.
			Start("");
			WaitFor(() => Log.Contains("!! SendEmail: No email receipient specified"));
			Assert.Contains("!! GetEmailList: No email receipient specified", Log);
			Assert.Equal(0, _smtp.ReceivedEmailCount);
		}

		private string LogFile => Path.Combine(_binDir, "SchedulerService.txt");

		private string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : String.Empty;

		private void Start(string emailTo = "admin@localhost", string password = "skyline")
		{
			// Replaces the service's config next to the exe before each launch, which is how
			// emailTo and password reach it.
			File.WriteAllText(Path.Combine(_binDir, "MasterService.exe.config"), $@"<configuration><appSettings>
<add key=""SmtpAddress"" value=""localhost"" /><add key=""StmpUsername"" value="""" /><add key=""StmpPassword"" value="""" />
<add key=""EmailFrom"" value=""scheduler@localhost"" /><add key=""EmailTo"" value=""{emailTo}"" /><add key=""SQLinstance"" value=""localhost"" />
<add key=""SQLusername"" value=""skyline"" /><add key=""SQLpassword"" value=""{password}"" /></appSettings>
<system.net><mailSettings><smtp><network host=""localhost"" port=""{_smtp.Configuration.Port}"" /></smtp></mailSettings></system.net></configuration>");
			// --no-daemon keeps the service in this process so _service can be waited on and
			// killed; -d sets its working folder to the bin folder.
			var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(_work, "lock") + " -d:" + _binDir + " MasterService.exe") { UseShellExecute = false };
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + _work;
			_service = Process.Start(start);
		}

		private void Stop()
		{
			// kill sends SIGTERM, and the service then has 10 s to exit.
			Process.Start("kill", _service.Id.ToString()).WaitForExit();
			Assert.True(_service.WaitForExit(10000));
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls every 200 ms up to 150 times, about 30 s, then asserts the condition once more
			// so that a timeout fails the test.
			for (int i = 0; i < 150 && !condition(); i++)
			{
				Thread.Sleep(200);
			}
			Assert.True(condition());
		}

		private SmtpMessage[] Mails(string subject)
		{
			return _smtp.ReceivedEmail.Where(m => m.Subject == subject).ToArray();
		}

		private int StatusId(string name)
		{
			// Single throws if the named status row is missing.
			return _db.Status.Single(s => s.Name == name).StatusId;
		}

		private PdfConverter Converter(int id)
		{
			return _db.PdfConverters.Single(c => c.PdfConverterId == id);
		}

		private int AddConverter(string status, bool online, DateTime? startTime)
		{
			// The Guid suffix gives each converter a unique name; the return value is the
			// generated PdfConverterId.
			return _db.InsertWithInt32Identity(new PdfConverter { Name = "NODE" + Guid.NewGuid().ToString("N"), StatusId = StatusId(status), Online = online, StartTime = startTime });
		}

		private void SetOnline(int converter, bool online)
		{
			_db.PdfConverters.Where(c => c.PdfConverterId == converter).Set(c => c.Online, online).Update();
		}

		private string AddSite()
		{
			var folder = Directory.CreateDirectory(Path.Combine(_work, Guid.NewGuid().ToString())).FullName;
			_db.Insert(new SkylineWebsite { SkylineInstanceId = Guid.NewGuid(), Online = true, UploadFolder = folder });
			return folder;
		}

		private static string AddFile(string folder, string name, int minutesOld, string content = "x")
		{
			var path = Path.Combine(folder, name);
			File.WriteAllText(path, content);
			// Back-dating the write time by minutesOld sets which file counts as oldest; the bare
			// name is returned because Job.Filename stores names, not paths.
			File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesOld));
			return name;
		}
	}
}
