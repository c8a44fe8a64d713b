using System;
using System.Data.SqlClient;
using NUnit.Framework;

namespace valdelin.ds.ut 
{
	[TestFixture]
	public class ArchiveTester 
	{
		[TestFixtureSetUp()]
		public void Init() 
		{
			// One archiver is shared by every test in this fixture, so each test sets its own
			// destination before archiving.
			m_archiver = new archive( m_sourceServer, m_sourceDb );
        
            m_archiver.Connect();
		}

		[TestFixtureTearDown()]
		public void Dispose()
		{
			if( m_archiver != null )
			{
				m_archiver.Disconnect();
				m_archiver.Dispose();
			}
		}



		///<summary>
		///Test archiving no test results 
		///This should succeed 
		///</summary>
		[Test()]
		public void ArchiveNoTestResults() 
		{
            //
            // Make sure destination server and database != source server and database
            //
            m_archiver.destinationServer  = m_sourceServer;
            // A fresh GUID suffix gives each run a new archive database name, so it never collides
            // with the source or with a database left by an earlier run.
            m_archiver.destinationDatabase = m_sourceDb + "_" + System.Guid.NewGuid().ToString();

			// Passing null as the id list is the "nothing to archive" case; the test passes only
			// if no exception is thrown.
			m_archiver.ArchiveTestResults(null);
		}

        
        ///<summary>
        ///Test archiving the oldest test result
        ///This should succeed 
        ///</summary>
		[Test()]
		public void ArchiveOldestTestResult() 
		{
            //
            // Make sure destination server and database != source server and database
            //
            m_archiver.destinationServer  = m_sourceServer;
            m_archiver.destinationDatabase = m_sourceDb + "_" + System.Guid.NewGuid().ToString();

            // This needs at least one unarchived result in the source database; the id found is
            // archived into the new destination.
            int nTestResultId = m_archiver.GetOldestUnArchivedTestResultId();
            System.Collections.ArrayList resultIds = new System.Collections.ArrayList(1);
            resultIds.Add( nTestResultId );

            System.Console.WriteLine("OldestTestResult id = {0}", nTestResultId);
			m_archiver.ArchiveTestResults(resultIds);
		}


       

		///<summary>
		///This tests the getter setter
		///for max database size 
		///This should succeed 
		///</summary>
		[Test()]
		public void MaxDbSize() 
		{
			int maxDbSize = m_archiver.MaxDatabaseSize;
			System.Console.WriteLine("MaxDbSize = {0}", maxDbSize);
			m_archiver.MaxDatabaseSize = 1000;
            Assert.AreEqual( 1000, m_archiver.MaxDatabaseSize );

			// Restores the value read at the start so the setting left on the server is the same
			// as before the test.
			m_archiver.MaxDatabaseSize = maxDbSize;
		}


		///<summary>
		///Tests the scheduled task
		///This should succeed
		///</summary>
		[Test()]
		public void ScheduleArchiving() 
		{
			System.String strArchiveTaskName = "UnitTest_valdelin.ds.ut.ArchiveTester";
			// The task is deleted right after it is created, so the fixed name can be reused on
			// the next run.
			m_archiver.ScheduleArchiving( strArchiveTaskName );
			m_archiver.DeleteScheduledTask( strArchiveTaskName );			
		}


		private archive m_archiver		= null;
        private string m_sourceDb	    = @"valdelinDb_2_B";
        private string m_sourceServer  = @"(local)\VALDELINDATASTORE";
         
	}
}
