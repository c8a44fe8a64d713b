namespace valdelin.ds
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Configuration;
	using System.Reflection;

	/// <summary>
	/// Summary description for Archive.
	/// </summary>
	public class archive : IDisposable
	{
		/// <summary>
		/// Both this object and the DMO helper keep the source server and database names; the DMO
		/// helper does all database work for this class.
		/// </summary>
		public archive(string i_sourceServerName, string i_sourceDatabaseName)
		{
			sourceServer = i_sourceServerName;
			sourceDatabase = i_sourceDatabaseName;

			m_dmo = new SQLServerDMO();

			m_dmo.sourceServer = i_sourceServerName;
			m_dmo.sourceDatabase = i_sourceDatabaseName;
		}

		#region Implementation of IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// m_disposed is set even when disposing is false, so later calls never dispose m_dmo.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if(!m_disposed)
			{
				if(disposing)
				{
					if (m_dmo != null)
					{
						m_dmo.Dispose();
					}
				}
			}
			m_disposed = true;
		}
		#endregion
		/// <summary>
		/// Connect to source database.
		/// </summary>
		public void Connect()
		{
			m_dmo.Connect(true);
		}
		/// <summary>
		/// Disconnect from source database.
		/// </summary>
		public void Disconnect()
		{
			if (m_dmo != null)
			{
				m_dmo.Disconnect();
			}
		}

		#region Source Database related methods
		/// <summary>
		/// Get size of the source database (in MegaBytes).
		/// </summary>
		/// <returns>Database size in MegaBytes.</returns>
		public int GetSourceDbSize()
		{
			int dbSize=0;
			try
			{
				dbSize = m_dmo.GetDbSize();
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				// Rethrows with "throw;" so the caller keeps the original stack trace after the
				// details are logged.
				throw;
			}
			return dbSize;
		}
		/// <summary>
		/// Archives data for all unarchived test results in source database.
		/// </summary>
		public void ArchiveAllTestResults()
		{
			ArrayList	idList=m_dmo.GetUnarchivedTestResultIds();
			ArchiveTestResults(idList);
		}

		/// <summary>
		/// Archives data for all test results in source database.
		/// </summary>
		/// <param name="i_forced">True will force archiving irrespective of whether unarchived result exist or not.</param>
		public void ArchiveAllTestResults(bool i_forced)
		{
			ArrayList	idList=m_dmo.GetUnarchivedTestResultIds();
			// Always immediate: the size limit is never checked by this overload.
			ArchiveTestResults(idList, true, i_forced);
		}

		/// <summary>
		/// Archives data for all test results in source database.
		/// </summary>
		/// <param name="i_immediate">True for immediate archiving and false for deferred archiving.</param>
		/// <param name="i_forced">True will force archiving irrespective of whether unarchived result exist or not.</param>
		public void ArchiveAllTestResults(bool i_immediate, bool i_forced)
		{
			ArrayList	idList=m_dmo.GetUnarchivedTestResultIds();
			ArchiveTestResults(idList, i_immediate, i_forced);
		}
		
		/// <summary>
		/// Archives data for all test results in i_testResultIdList list.
		/// </summary>
		/// <param name="i_testResultIdList">List of test result ids to archive.</param>
		public void ArchiveTestResults(ArrayList i_testResultIdList)
		{
			ArchiveTestResults(i_testResultIdList, true, false);
		}

		/// <summary>
		/// Archives data for all test results in i_testResultIdList list. Can be given options to trigger immediate archiving or deferred archiving, given parameters.
		/// </summary>
		/// <param name="i_testResultIdList">List of test result ids to archive.</param>
		/// <param name="i_immediate">True for immediate archiving, false for deferred archiving.</param>
		/// <param name="i_forced">True will force archiving even if the database could not be put in single user mode.</param>
		public void ArchiveTestResults(ArrayList i_testResultIdList, bool i_immediate, bool i_forced)
		{
			// Order matters: single user mode is tried before any transfer, and the finally block
			// always turns it off, even when switching on failed or nothing was archived.
			try
			{
				try
				{
					m_dmo.ToggleSingleUserMode(true);
				}
				catch (SingleUserModeException sue)
				{
					Console.WriteLine("SingleUserModeException : {0}\n{1}.{2}\n{3}", sue.Message, sue.Source, sue.TargetSite, sue.StackTrace);
					// When forced, a failure to enter single user mode is only logged and
					// archiving goes on.
					if(!i_forced) throw;
				}

				if(i_immediate)
				{
					doArchive(i_testResultIdList);
				}
				else
				{
					// Deferred archiving runs only at or above the limit; with a limit of 500 MB,
					// a 500 MB database is archived and a 499 MB one is not.
					int dbSize=GetSourceDbSize();
					if(dbSize>=MaxDatabaseSize) doArchive(i_testResultIdList);
				}
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				throw;
			}
			finally
			{
				m_dmo.ToggleSingleUserMode(false);
			}
		}
		#endregion
		
		#region private helper methods for archiving
		private void doArchive(ArrayList i_testResultIdList)
		{
			// A null or empty list does nothing, not even the schema transfer.
			if(i_testResultIdList != null && i_testResultIdList.Count>0)
			{
				// The schema goes over once per call, before any rows, so the destination tables
				// exist when the data transfers start.
				TransferSchema();
				foreach(int id in i_testResultIdList)
					TransferData(id);
			}
		}

		private void TransferSchema()
		{
			try
			{
				Console.WriteLine("Transfering schema ...");
				// The destination is copied from the public fields at every transfer, so the
				// fields must be set before archiving starts.
				m_dmo.destServer = destinationServer;
				m_dmo.destDatabase = destinationDatabase;
				m_dmo.TransferSchema();
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				throw;
			}
		}
		private void TransferData(int i_testResultId)
		{
			try
			{
				m_dmo.destServer = destinationServer;
				m_dmo.destDatabase = destinationDatabase;
				Console.WriteLine("Transfering data {0} ...", i_testResultId);
				// doCopyOnly is passed unchanged for every id in the batch.
				m_dmo.TransferData(i_testResultId, doCopyOnly);
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				throw;
			}
		}
		#endregion

		#region destination Database related methods
		/// <summary>
		/// Retrives a list of unarchived test result ids from source database. Test result ids are returned in ascending order.
		/// </summary>
		/// <returns>List of unarchived test result ids. Empty list if none exist.</returns>
		public ArrayList GetUnarchivedTestResultIds()
		{
			ArrayList	idList=null;
			try
			{
				idList=m_dmo.GetUnarchivedTestResultIds();
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				throw;
			}
			return idList;
		}

		internal int GetOldestUnArchivedTestResultId()
		{
			int	id=0;
			try
			{
				id=m_dmo.GetOldestUnArchivedTestResultId();
			}
			catch (System.Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				throw;
			}
			return id;
		}

		public string RestoreTestResult(int i_testResultId)
		{
			string restoredDbName=string.Empty;
			ArchiveInfo	info = m_dmo.GetArchiveInfo(i_testResultId);
			// Gives the archive id only when isArchived equals 1; any other value gives an empty
			// string.
			if(info.isArchived == 1) restoredDbName=info.archiveId;
			return restoredDbName;
		}
		#endregion

		#region Start
		/// <summary>
		/// Start of archiver, run daily by the scheduled task: archives all unarchived test results
		/// of the source database named in the config file into a new database on the same server,
		/// once the source has reached MaxDbSizeInMB.
		/// </summary>
		/// <returns>0 on success, 1 on failure.</returns>
		internal static int Main()
		{
			try
			{
				using(archive archiver = new archive(readFromConfigFile("SourceServer"), readFromConfigFile("SourceDatabase")))
				{
					archiver.destinationServer = archiver.sourceServer;
					archiver.destinationDatabase = archiver.sourceDatabase + "_" + Guid.NewGuid().ToString();
					archiver.Connect();
					archiver.ArchiveAllTestResults(false, false);
					archiver.Disconnect();
				}
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
				return 1;
			}
		}
		#endregion

		#region Configuration Settings
		/// <summary>
		/// Gets or sets maximum allowed source database size.
		/// </summary>
		public int MaxDatabaseSize
		{
			get
			{
				// Read from the config file on every access; a value that is not a number throws a
				// FormatException.
				return Convert.ToInt32(readFromConfigFile("MaxDbSizeInMB"));
			}
			set
			{
				writeToConfigFile("MaxDbSizeInMB", value.ToString());
			}
		}

		/// <summary>
		/// Gets or sets the daily time when archiving should automatically be performed.
		/// </summary>
		public ArchiveTimeOfDay TimeOfDayForArchivingData
		{
			get
			{
				ArchiveTimeOfDay timeOfDay;
				timeOfDay.hour		= Convert.ToInt16(readFromConfigFile("ArchiveHour"));
				timeOfDay.minute	= Convert.ToInt16(readFromConfigFile("ArchiveMinute"));

				return timeOfDay;
			}
			set
			{
				writeToConfigFile("ArchiveHour", value.hour.ToString());
				writeToConfigFile("ArchiveMinute", value.minute.ToString());
				
				// Saving a new time also creates or updates the scheduled task; an empty name
				// makes it use the default task name.
				scheduleArchiving(String.Empty, value.hour, value.minute);
			}
		}

		private static string getCfgFileName()
		{
			// CodeBase is a URI: LocalPath turns it into a file path first, and the config file is
			// next to the executing assembly. The working directory plays no part.
			return Path.Combine(Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), CFG_FILE_NAME);
		}
		#endregion
		
		#region Task Scheduler
		public void ScheduleArchiving(string i_taskName)
		{
			archive.ArchiveTimeOfDay timeOfDay = TimeOfDayForArchivingData;
			scheduleArchiving(i_taskName, timeOfDay.hour, timeOfDay.minute);
		}
		private void scheduleArchiving(string i_taskName, short i_hour, short i_minute)
		{
			using ScheduledArchiveTask	scheduledTask = new ScheduledArchiveTask();
			
			// An empty name keeps the default name set by ScheduledArchiveTask; a null name throws
			// here.
			if(i_taskName.Length > 0)
			{
				scheduledTask.TaskName=i_taskName;
			}
			scheduledTask.ScheduledHour=i_hour;
			scheduledTask.ScheduledMinute=i_minute;
			scheduledTask.Create();
		}
		internal void DeleteScheduledTask(string i_taskName)
		{
			using ScheduledArchiveTask	scheduledTask = new ScheduledArchiveTask();
			
			if(i_taskName.Length > 0)
			{
				scheduledTask.TaskName=i_taskName;
			}
			scheduledTask.Delete();
		}
		#endregion

		#region Helpers for config file manipulation
		private void writeToConfigFile(string i_setting, string i_value)
		{
			string cfgFile = getCfgFileName();
			
			ConfigXmlDocument cfgXml = new ConfigXmlDocument();
			cfgXml.Load(cfgFile);

			// The setting name goes straight into the XPath query, so it must not contain a single
			// quote. A missing key gives null, and the next line throws before the file is
			// touched.
			System.Xml.XmlNode key = cfgXml.SelectSingleNode("/configuration/appSettings/add[@key='" + i_setting + "']/@value");
			key.Value=i_value;
			
			bool attrWasSet = false;

			// get cfg file's attribute
			FileAttributes cfgFileAttributes = File.GetAttributes(cfgFile);
			// Reset cfg file's read-only attribute
			File.SetAttributes(cfgFile, cfgFileAttributes & ~FileAttributes.ReadOnly);
			// The read-only flag is cleared so Save can write, and it is set again afterwards only
			// if it was set before.
			attrWasSet = !((cfgFileAttributes & FileAttributes.ReadOnly) == 0);
				
			cfgXml.Save(cfgFile);
			// Set cfg file's read-only attribute
			if(attrWasSet) File.SetAttributes(cfgFile, File.GetAttributes(cfgFile) | FileAttributes.ReadOnly);
		}
		private static string readFromConfigFile(string i_setting)
		{
			string cfgFile = getCfgFileName();
			
			ConfigXmlDocument cfgXml = new ConfigXmlDocument();
			cfgXml.Load(cfgFile);

			System.Xml.XmlNode key = cfgXml.SelectSingleNode("/configuration/appSettings/add[@key='" + i_setting + "']/@value");
			return key.Value;
		}
		#endregion
		#region Public structs
		/// <summary>
		/// No range check; hour and minute go as given to the daily trigger.
		/// </summary>
		public struct ArchiveTimeOfDay
		{
			public short hour;
			public short minute;
			
			public ArchiveTimeOfDay(short i_hour, short i_minute)
			{
				hour = i_hour;
				minute = i_minute;
			}
		}
		public struct ArchiveInfo
		{
			public int		testResultId;
			public int		isArchived;
			public DateTime	archivedOn;
			public string	archiveId;
			public string	serverName;
			public string	catalogName;
		}
		public struct SchemaVersionInfo
		{
			public int		major;
			public int		minor;
			public int		revision;
			public string	changeId;
		}
		#endregion
		#region private data members
		private const string	CFG_FILE_NAME="archiver.exe.config";
		private string	sourceServer=string.Empty;
		private string	sourceDatabase=string.Empty;
		/// <summary>
		/// Public fields read at each transfer; set them before calling any archive method.
		/// </summary>
		public	string	destinationServer=string.Empty;
		public	string	destinationDatabase=string.Empty;
		public	bool	doCopyOnly=false;
		private SQLServerDMO	m_dmo=null;
		private bool			m_disposed=false;
		#endregion
	}
}
