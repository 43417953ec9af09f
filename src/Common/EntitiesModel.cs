/*
 * Maps the four SkylineConverter tables onto classes for LinqToDB with the MySQL provider. Since
 * each table sets IsColumnAttributeRequired to false, every public property is a column of the
 * same name. DatabaseHelper and the tests query through EntitiesModel. Job links to its converter
 * by an association that queries use for joins and eager loading.
 */
using System;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;

namespace Zalrivex.Skyline.Converter.Common
{
	/// <summary>
	/// The SkylineConverter database shared with the converter nodes and the web sites.
	/// </summary>
	public class EntitiesModel : DataConnection
	{
		// The connection is opened on first use, so a model made before the connection string is
		// known stays unused until it is replaced.
		public EntitiesModel() : this(String.Empty)
		{
		}

		public EntitiesModel(string connectionString) : base(new DataOptions().UseConnectionString(ProviderName.MySql, connectionString))
		{
		}

		/// <summary>
		/// Each access returns a query root; no rows are read until the query is enumerated or
		/// executed.
		/// </summary>
		public ITable<Status> Status => this.GetTable<Status>();
		public ITable<PdfConverter> PdfConverters => this.GetTable<PdfConverter>();
		public ITable<SkylineWebsite> SkylineWebsites => this.GetTable<SkylineWebsite>();
		public ITable<Job> Jobs => this.GetTable<Job>();
	}

	[Table("Status", IsColumnAttributeRequired = false)]
	public class Status
	{
		/// <summary>
		/// Identity makes the database generate the key, so inserts leave it out.
		/// </summary>
		[PrimaryKey, Identity]
		public int StatusId { get; set; }
		public string Name { get; set; }
	}

	[Table("PdfConverters", IsColumnAttributeRequired = false)]
	public class PdfConverter
	{
		[PrimaryKey, Identity]
		public int PdfConverterId { get; set; }
		public string Name { get; set; }
		public int StatusId { get; set; }
		public bool Online { get; set; }
		public DateTime? StartTime { get; set; }
	}

	/// <summary>
	/// The class is SkylineWebsite but the table it maps to is SkylineInstances.
	/// </summary>
	[Table("SkylineInstances", IsColumnAttributeRequired = false)]
	public class SkylineWebsite
	{
		/// <summary>
		/// No Identity here, so whoever inserts a site must supply the Guid key.
		/// </summary>
		[PrimaryKey]
		public Guid SkylineInstanceId { get; set; }
		public bool Online { get; set; }
		public string UploadFolder { get; set; }
	}

	[Table("Jobs", IsColumnAttributeRequired = false)]
	public class Job
	{
		[PrimaryKey, Identity]
		public int JobId { get; set; }
		/// <summary>
		/// Compared with a file's name in IsJobAssigned.
		/// </summary>
		public Guid Guid { get; set; }
		public int PdfConverterId { get; set; }
		/// <summary>
		/// Joins Job.PdfConverterId to PdfConverter.PdfConverterId, which lets GetStalledJobs
		/// filter on and load the job's converter.
		/// </summary>
		[Association(ThisKey = nameof(PdfConverterId), OtherKey = nameof(Common.PdfConverter.PdfConverterId))]
		public PdfConverter PdfConverter { get; set; }
		public string Filename { get; set; }
		public int FileSize { get; set; }
		public string FileExtn { get; set; }
		public string OriginalFilename { get; set; }
		public Guid SkylineInstanceId { get; set; }
		public int StatusId { get; set; }
		public DateTime SubmittedDate { get; set; }
	}
}
