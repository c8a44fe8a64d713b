/*
 * Runs each archive operation against small SQLite source databases built by SetUp, then reads the
 * results back with SetUp.Sql from the source, the destination, the config file or the task
 * folder. A test builds its source through Open or MakeSourceDb and keeps its archiver in
 * m_archiver, which the tear-down disconnects and disposes after every test. Tests that change
 * settings outliving one test, such as MaxDatabaseSize, the archiving time or the config file's
 * source database, put the old value back in a finally block so later tests start from it.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using NUnit.Framework;
using TaskScheduler;

namespace valdelin.ds.ut
{
	/// <summary>
	/// Each operation of archive run end to end, each test on a source database of its own,
	/// checked by what it leaves in the source and destination databases, the config file and the
	/// scheduled task.
	/// </summary>
	[TestFixture]
	public class ArchiveOperationsTester
	{
		/// <summary>
		/// Runs after each test, failed ones included, so an archiver left connected cannot stay
		/// open into the next test; tests that never set m_archiver are skipped by the null check.
		/// </summary>
		[TearDown()]
		public void Dispose()
		{
			if(m_archiver != null)
			{
				m_archiver.Disconnect();
				m_archiver.Dispose();
				m_archiver = null;
			}
		}

		[Test()]
		public void ArchiveOneTestResult()
		{
			// Two results exist but only result 1 is archived, so each check below must find
			// result 1's rows moved and result 2's rows left behind.
			Open("one", 1, 2);
			m_archiver.ArchiveTestResults(new ArrayList(new int[] { 1 }));

			// Every listed table ends with exactly one row in the destination: the metadata tables
			// held one row each, and the per-result tables receive only result 1's rows.
			foreach(string table in new string[] { "Applications_MD", "StatSourceTypes_MD", "Stats_MD", "SchemaVersions", "TestResult", "IID", "TestResultStats", "ViewIIDMap", "StatConsumers", "StatConsumerProperties", "FilterLists", "StringValuedStats" })
			{
				Assert.AreEqual(1L, SetUp.Sql("one_dest", "select count(*) from " + table), table);
			}
			// The source holds two schema versions, but only the row whose ChangeId is "newest"
			// reaches the destination.
			Assert.AreEqual("newest", SetUp.Sql("one_dest", "select ChangeId from SchemaVersions"));
			Assert.AreEqual("one", SetUp.Sql("one_dest", "select SourceDatabaseName from ArchiveInfo"));

			// In the source, each of these tables keeps one row, result 2's, and none of result
			// 1's.
			foreach(string table in new string[] { "IID", "StatConsumers", "FilterLists", "StringValuedStats" })
			{
				Assert.AreEqual(1L, SetUp.Sql("one", "select count(*) from " + table), table);
				Assert.AreEqual(0L, SetUp.Sql("one", "select count(*) from " + table + " where TestResultId = @p0", 1), table);
			}
			// These tables are keyed by IID or StatConsumerId, not TestResultId; MakeSourceDb
			// gives both keys the result's own id, so the value 1 selects result 1's rows.
			Assert.AreEqual(0L, SetUp.Sql("one", "select count(*) from TestResultStats where IID = @p0", 1));
			Assert.AreEqual(0L, SetUp.Sql("one", "select count(*) from ViewIIDMap where IID = @p0", 1));
			Assert.AreEqual(0L, SetUp.Sql("one", "select count(*) from StatConsumerProperties where StatConsumerId = @p0", 1));

			// An archived result stays in the source's TestResult as a row marked archived, with
			// TestXml cleared and an ArchiveId that Archives maps to the destination's name.
			string archiveId = m_archiver.RestoreTestResult(1);
			Assert.AreEqual(1L, SetUp.Sql("one", "select IsArchived from TestResult where TestResultId = @p0 and ArchiveId = @p1 and TestXml is null", 1, archiveId));
			Assert.AreEqual("one_dest", SetUp.Sql("one", "select CatalogName from Archives where ArchiveId = @p0", archiveId));
			// Result 2 was never archived, so restoring it gives an empty string rather than an
			// archive id.
			Assert.AreEqual(string.Empty, m_archiver.RestoreTestResult(2));
		}

		[Test()]
		public void CopyOnly()
		{
			Open("copy", 1);
			// With copy-only set, rows reach the destination but the source keeps them unmarked,
			// so no archive id exists to restore.
			m_archiver.doCopyOnly = true;
			m_archiver.ArchiveTestResults(new ArrayList(new int[] { 1 }));

			Assert.AreEqual(1L, SetUp.Sql("copy_dest", "select count(*) from IID"));
			Assert.AreEqual(1L, SetUp.Sql("copy", "select count(*) from IID"));
			Assert.AreEqual(0L, SetUp.Sql("copy", "select IsArchived from TestResult"));
			Assert.AreEqual(string.Empty, m_archiver.RestoreTestResult(1));
		}

		[Test()]
		public void ArchiveAllTestResults()
		{
			Open("all", 1, 2);
			m_archiver.ArchiveAllTestResults();

			Assert.AreEqual(2L, SetUp.Sql("all_dest", "select count(*) from TestResult"));
			Assert.AreEqual(2L, SetUp.Sql("all_dest", "select count(*) from StatConsumers"));
			// After archiving everything, no unarchived ids remain.
			Assert.AreEqual(0, m_archiver.GetUnarchivedTestResultIds().Count);
		}

		[Test()]
		public void DeferredArchiving()
		{
			Open("deferred", 1);
			int maxDbSize = m_archiver.MaxDatabaseSize;
			try
			{
				// A limit of one above the source's size, for example 1 for a size of 0, defers
				// archiving: the result stays unarchived and no destination file is made. The next
				// call, with the limit equal to the size, archives it.
				m_archiver.MaxDatabaseSize = m_archiver.GetSourceDbSize() + 1;
				m_archiver.ArchiveAllTestResults(false, false);
				Assert.AreEqual(1, m_archiver.GetUnarchivedTestResultIds().Count);
				Assert.IsFalse(File.Exists(Path.Combine(SetUp.ServerFolder, "deferred_dest.db")));

				m_archiver.MaxDatabaseSize = m_archiver.GetSourceDbSize();
				m_archiver.ArchiveAllTestResults(false, false);
				Assert.AreEqual(0, m_archiver.GetUnarchivedTestResultIds().Count);
			}
			finally
			{
				m_archiver.MaxDatabaseSize = maxDbSize;
			}
		}

		[Test()]
		public void SingleUserMode()
		{
			Open("single", 1);
			using(archive other = new archive(SetUp.SERVER, "valdelinDb_2_B"))
			{
				other.Connect();
				// A second archiver on the same server counts as another user, so asking for
				// single-user mode throws before any destination is created.
				Assert.Throws<SingleUserModeException>(() => m_archiver.ArchiveAllTestResults(true, false));
				Assert.IsFalse(File.Exists(Path.Combine(SetUp.ServerFolder, "single_dest.db")));

				// With the second flag also true, archiving goes ahead even though the other
				// connection is still open.
				m_archiver.ArchiveAllTestResults(true, true);
				Assert.AreEqual(1L, SetUp.Sql("single_dest", "select count(*) from TestResult"));
			}
		}

		[Test()]
		public void TimeOfDayForArchivingData()
		{
			// The archiver is never connected here; setting the time only writes the scheduled
			// task.
			m_archiver = new archive(SetUp.SERVER, "valdelinDb_2_B");
			archive.ArchiveTimeOfDay before = m_archiver.TimeOfDayForArchivingData;
			try
			{
				m_archiver.TimeOfDayForArchivingData = new archive.ArchiveTimeOfDay(2, 30);
				Assert.AreEqual(new archive.ArchiveTimeOfDay(2, 30), m_archiver.TimeOfDayForArchivingData);

				// A fresh ScheduledTasks reads the task from its saved file, so the check covers
				// what was stored, not just in-memory state.
				DailyTrigger trigger = new ScheduledTasks().OpenTask("Archive_Ixlevik_DataStore").Triggers[0];
				Assert.AreEqual(2, trigger.StartHour);
				Assert.AreEqual(30, trigger.StartMinute);
				Assert.AreEqual(1, trigger.DaysInterval);

				// A new time replaces the schedule of the task that exists by now.
				m_archiver.TimeOfDayForArchivingData = new archive.ArchiveTimeOfDay(3, 45);
				Task task = new ScheduledTasks().OpenTask("Archive_Ixlevik_DataStore");
				Assert.AreEqual(1, task.Triggers.Count);
				Assert.AreEqual(3, task.Triggers[0].StartHour);
				Assert.AreEqual(45, task.Triggers[0].StartMinute);
			}
			finally
			{
				// Restores the old time and then deletes the task that setting the time created.
				m_archiver.TimeOfDayForArchivingData = before;
				m_archiver.DeleteScheduledTask(string.Empty);
			}
		}

		[Test()]
		public void Start()
		{
			// Main's own connection must be the only one for single user mode.
			SetUp.MakeSourceDb("start", 1, 2);
			// This archiver stays unconnected; it is used only to read and set MaxDatabaseSize.
			m_archiver = new archive(SetUp.SERVER, "start");
			int maxDbSize = m_archiver.MaxDatabaseSize;
			try
			{
				// A limit of 0 is met by any size, so Main archives both results at once.
				m_archiver.MaxDatabaseSize = 0;
				// Main takes its source database from archiver.exe.config, not from an argument.
				SetConfig("SourceDatabase", "start");
				Assert.AreEqual(0, archive.Main());
				Assert.AreEqual(0L, SetUp.Sql("start", "select count(*) from TestResult where IsArchived = 0"));
				// Main picks the destination's name itself, so the destination is found by its
				// "start_" file prefix.
				string dest = Path.GetFileNameWithoutExtension(Directory.GetFiles(SetUp.ServerFolder, "start_*.db")[0]);
				Assert.AreEqual(2L, SetUp.Sql(dest, "select count(*) from TestResult"));

				// A source database that does not exist makes Main return 1.
				SetConfig("SourceDatabase", "missing");
				Assert.AreEqual(1, archive.Main());
			}
			finally
			{
				// Points the config back at the database that SetUp builds for the whole run.
				SetConfig("SourceDatabase", "valdelinDb_2_B");
				m_archiver.MaxDatabaseSize = maxDbSize;
			}
		}

		/// <summary>
		/// Makes the source database i_database with the test results i_testResultIds, and an
		/// archiver connected to it that archives into i_database_dest.
		/// </summary>
		private void Open(string i_database, params int[] i_testResultIds)
		{
			// The destination is on the same server and named after the source with "_dest" added;
			// Connect comes last, after both destination fields are set.
			SetUp.MakeSourceDb(i_database, i_testResultIds);
			m_archiver = new archive(SetUp.SERVER, i_database);
			m_archiver.destinationServer = SetUp.SERVER;
			m_archiver.destinationDatabase = i_database + "_dest";
			m_archiver.Connect();
		}

		private static void SetConfig(string i_key, string i_value)
		{
			// Rewrites the value of the appSettings entry with key i_key; a key with no entry
			// makes SelectSingleNode return null, and the assignment then throws.
			string cfgFile = Path.Combine(AppContext.BaseDirectory, "archiver.exe.config");
			XmlDocument cfgXml = new XmlDocument();
			cfgXml.Load(cfgFile);
			cfgXml.SelectSingleNode("/configuration/appSettings/add[@key='" + i_key + "']/@value").Value = i_value;
			cfgXml.Save(cfgFile);
		}

		private archive m_archiver = null;
	}
}
