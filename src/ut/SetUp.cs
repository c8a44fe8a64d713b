using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NUnit.Framework;

namespace valdelin.ds.ut
{
	/// <summary>
	/// Points the SQL-DMO and Task Scheduler stand-ins at a new temporary folder, and makes there
	/// the source database that the tests archive from.
	/// </summary>
	[SetUpFixture]
	public class SetUp
	{
		[OneTimeSetUp()]
		public void Init()
		{
			Environment.SetEnvironmentVariable("SQLDMO_DATA", m_folder);
			Environment.SetEnvironmentVariable("TASKSCHEDULER_DIR", Path.Combine(m_folder, "tasks"));
			Directory.CreateDirectory(ServerFolder);
			MakeSourceDb("valdelinDb_2_B", 1, 2, 3);
		}

		[OneTimeTearDown()]
		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		/// <summary>
		/// Makes the source database i_name from the shipped schema, holding the unarchived test
		/// results i_testResultIds of one application with their rows in every table.
		/// </summary>
		public static void MakeSourceDb(string i_name, params int[] i_testResultIds)
		{
			Sql(i_name, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
			Sql(i_name, "insert into SchemaVersions values (@p0, 2, 0, 0, @p1, 'old', null), (@p2, 2, 1, 3, @p1, @p3, 'newest')", 1, DateTime.Now, 2, "newest");
			Sql(i_name, "insert into Applications_MD values (@p0, @p1)", 1, "App");
			Sql(i_name, "insert into StatSourceTypes_MD values (@p0, @p0, @p1)", 1, "Source");
			Sql(i_name, "insert into Stats_MD values (@p0, @p0, @p1)", 1, "Stat");
			foreach(int id in i_testResultIds)
			{
				Sql(i_name, "insert into TestResult (TestResultId, AppId, TestXml, AppTestXml, ReporterXmd) values (@p0, @p1, @p2, @p2, @p2)", id, 1, "<xml/>");
				Sql(i_name, "insert into IID values (@p0, @p0)", id);
				Sql(i_name, "insert into TestResultStats values (@p0, @p1, @p2)", id, 1, 1.5);
				Sql(i_name, "insert into ViewIIDMap values (@p0, @p1)", id, "view");
				Sql(i_name, "insert into StatConsumers values (@p0, @p0, @p1)", id, "consumer");
				Sql(i_name, "insert into StatConsumerProperties values (@p0, @p1, @p2)", id, "property", "value");
				Sql(i_name, "insert into FilterLists values (@p0, @p1)", id, "filter");
				Sql(i_name, "insert into StringValuedStats values (@p0, @p1, @p2)", id, 1, "text");
			}
		}

		/// <summary>
		/// Runs i_sql on the database i_database with i_values as @p0, @p1, ... and gives the
		/// first column of the first row.
		/// </summary>
		public static object Sql(string i_database, string i_sql, params object[] i_values)
		{
			using(SqliteConnection connection = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(ServerFolder, i_database + ".db")))
			{
				connection.Open();
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = i_sql;
				for(int i = 0; i < i_values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, i_values[i]);
				}
				return command.ExecuteScalar();
			}
		}

		private static readonly string m_folder = Path.Combine(Path.GetTempPath(), "valdelin.ds.ut_" + Guid.NewGuid().ToString());
		public static readonly string ServerFolder = Path.Combine(m_folder, "(local)_VALDELINDATASTORE");
		public const string SERVER = @"(local)\VALDELINDATASTORE";
	}
}
