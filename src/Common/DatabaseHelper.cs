/*
 * Wraps each query or update the scheduler makes as a static call on the caller's EntitiesModel,
 * so every call runs on one connection. Status rows are found by name through StatusId on every
 * call, so the Ready, Busy and Completed rows must exist. The connection check and the two
 * clear-down calls report failure through TryRun as a bool plus message instead of throwing. The
 * other calls let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB;
using MySqlConnector;

namespace Zalrivex.Skyline.Converter.Common
{
	/// <summary>
	/// The queries and updates that the scheduler makes on the SkylineConverter database.
	/// </summary>
	public static class DatabaseHelper
	{
		public static bool IsServerConnected(string connectionString, ref string message)
		{
			return TryRun(() =>
			{
				// The connection is opened and then disposed, so success only shows that the
				// server accepted the login; a refused login puts the server's text, such as
				// "Access denied", in message.
				using (var connection = new MySqlConnection(connectionString))
				{
					connection.Open();
				}
			}, ref message);
		}

		public static bool ClearPdfConvertersStartTime(EntitiesModel dbContext, ref string result)
		{
			// With no Where, every converter row gets a null StartTime, so none counts as stalled
			// in GetStalledJobs.
			return TryRun(() => dbContext.PdfConverters.Set(c => c.StartTime, (DateTime?) null).Update(), ref result);
		}

		public static bool ClearJobsTable(EntitiesModel dbContext, ref string result)
		{
			// Deletes every job row, not only those of one converter.
			return TryRun(() => dbContext.Jobs.Delete(), ref result);
		}

		public static List<SkylineWebsite> GetSkylineInstances(EntitiesModel dbContext)
		{
			return dbContext.SkylineWebsites.ToList();
		}

		public static PdfConverter GetFreeConverter(EntitiesModel dbContext)
		{
			// A name with no Status row gives 0 here, and the query then matches only converters
			// whose StatusId is 0.
			var readyId = StatusId(dbContext, "Ready");
			// With several online Ready converters, no ordering decides which one is returned;
			// null when there is none.
			return dbContext.PdfConverters.FirstOrDefault(c => c.Online && c.StatusId == readyId);
		}

		public static bool IsJobAssigned(EntitiesModel dbContext, Guid fileGuid)
		{
			// Matches on the file's Guid, so a file already handed out is not assigned a second
			// time.
			return dbContext.Jobs.Any(j => j.Guid == fileGuid);
		}

		public static bool ConverterHasJob(int pdfConverterId, EntitiesModel dbContext)
		{
			return dbContext.Jobs.Any(j => j.PdfConverterId == pdfConverterId);
		}

		/// <summary>
		/// Writes the changes to a stored row, or the object as a new row when none matches its key.
		/// MySqlConnector counts matched rows, so a stored row that is unchanged is not inserted again.
		/// </summary>
		public static void SaveObjectToDb<T>(EntitiesModel dbContext, T entity)
		{
			if (dbContext.Update(entity) == 0)
			{
				dbContext.Insert(entity);
			}
		}

		public static void SetNodeToBusy(EntitiesModel dbContext, PdfConverter node)
		{
			node.StatusId = StatusId(dbContext, "Busy");
			node.StartTime = DateTime.Now;
			// Update writes every mapped column of the row with this primary key, not only the two
			// set above.
			dbContext.Update(node);
		}

		public static List<PdfConverter> GetCompletedConverters(EntitiesModel dbContext)
		{
			var completedId = StatusId(dbContext, "Completed");
			return dbContext.PdfConverters.Where(c => c.StatusId == completedId).ToList();
		}

		public static List<Job> GetStalledJobs(EntitiesModel dbContext, int seconds)
		{
			var startedBefore = DateTime.Now.AddSeconds(-seconds);
			// LoadWith fills Job.PdfConverter so the caller can read the converter's name. For
			// example, with seconds = 300 at 12:00:00 the cutoff is 11:55:00. A converter whose
			// StartTime is null is not matched, because the SQL comparison with NULL is not true.
			return dbContext.Jobs.LoadWith(j => j.PdfConverter).Where(j => j.PdfConverter.StartTime < startedBefore).ToList();
		}

		public static void SetConverterOffline(EntitiesModel dbContext, int pdfConverterId)
		{
			// Changes only Online; the status and StartTime stay as they were.
			dbContext.PdfConverters.Where(c => c.PdfConverterId == pdfConverterId).Set(c => c.Online, false).Update();
		}

		public static void RemoveJob(EntitiesModel dbContext, int jobId)
		{
			dbContext.Jobs.Where(j => j.JobId == jobId).Delete();
		}

		public static PdfConverterAvailability IsAnyPdfConverterAvailable(EntitiesModel dbContext)
		{
			// Loads every converter into memory and counts offline ones there.
			var converters = dbContext.PdfConverters.ToList();
			var offline = converters.Where(c => !c.Online).ToList();
			// With no converters both counts are 0, so AllOffline is true and Count is 0, which
			// lets a caller tell "none configured" from "all offline". ErrorMessage is empty when
			// nothing is offline, and otherwise holds one line per offline PC.
			return new PdfConverterAvailability
			{
				Count = converters.Count,
				AllOffline = offline.Count == converters.Count,
				ErrorMessage = String.Join(Environment.NewLine, offline.Select(c => "The PDF Converter on PC " + c.Name + " is offline."))
			};
		}

		/// <summary>
		/// True with an empty message when the action runs, false with the error's text when it throws.
		/// </summary>
		private static bool TryRun(Action action, ref string message)
		{
			try
			{
				action();
				// Cleared on success so that a message left over from an earlier call is not
				// reported.
				message = String.Empty;
				return true;
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}
		}

		private static int StatusId(EntitiesModel dbContext, string name)
		{
			// FirstOrDefault gives 0 when no status has this name.
			return dbContext.Status.Where(s => s.Name == name).Select(s => s.StatusId).FirstOrDefault();
		}
	}

	/// <summary>
	/// The result of IsAnyPdfConverterAvailable: how many converters exist, whether all are
	/// offline, and a line per offline PC.
	/// </summary>
	public class PdfConverterAvailability
	{
		public int Count { get; set; }
		public bool AllOffline { get; set; }
		public string ErrorMessage { get; set; }
	}
}
