/*
 * Runs the SQLServerDMO object against a fixed local database and prints its results to the
 * console. Setup creates one instance, sets its source server and database, then connects, and all
 * tests share that instance. Each test guards against a null instance, logs any exception in
 * detail, and rethrows it so NUnit still reports the failure. No test makes an assertion, so a
 * test passes whenever no exception escapes.
 */
using System;
using System.Data.SqlClient;
using NUnit.Framework;

namespace valdelin.ds.ut
{
	[TestFixture]
	public class SqlDmoTester  
	{
		[TestFixtureSetUp()]
		public void Init() 
		{
            // Setup runs once per fixture, so state left by one test, such as a mode change,
            // carries into the next.
            m_dmo = new SQLServerDMO();
            m_dmo.sourceServer    = this.m_sourceServer;
            m_dmo.sourceDatabase  = this.m_sourceDatabase;
            m_dmo.Connect( true );
		}

		[TestFixtureTearDown()]
		public void Dispose()
		{
            // m_dmo stays null if the constructor threw, and then there is nothing to disconnect.
            if( m_dmo != null )
            {
                m_dmo.Disconnect();
            }
		}
		
        [Test()]
        public void GetTestResultIds()
        {
            try
            {
                // With a null instance the test body is skipped, and the test passes without
                // checking anything.
                if( m_dmo != null )
                {
                    int dbsize = m_dmo.GetDbSize();
                    System.Console.WriteLine("m_dmo.GetDbSize() : {0}", dbsize);
                    
                    int testResultId = m_dmo.GetOldestUnArchivedTestResultId();
                    System.Console.WriteLine("m_dmo.GetOldestUnArchivedTestResultId() : {0}", testResultId );
            
                    System.Collections.ArrayList testResultIds = m_dmo.GetUnarchivedTestResultIds();
                    System.Console.WriteLine("m_dmo.GetUnarchivedTestResultIds().Count : {0}", testResultIds.Count );
                }  
            }
            catch( System.Exception e )
            {
                // The bare throw rethrows the same exception with its original stack trace after
                // it is printed.
                System.Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
                throw;
            }
        }



        [Test()]
        public void GetArchiveInfo()
        {
             try
             {
                if( m_dmo != null )
                {
                    // Asks for archive info on the id that GetOldestUnArchivedTestResultId returns
                    // and prints each field.
                    archive.ArchiveInfo info = m_dmo.GetArchiveInfo( m_dmo.GetOldestUnArchivedTestResultId() );
            
                    System.Console.WriteLine( info.archivedOn );
                    System.Console.WriteLine( info.archiveId );
                    System.Console.WriteLine( info.catalogName );
                    System.Console.WriteLine( info.isArchived );
                    System.Console.WriteLine( info.serverName );
                    System.Console.WriteLine( info.testResultId );
                }  
            }
            catch( System.Exception e )
            {
                System.Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
                throw;
            }
        }

        [Test()]
        public void ToggleSingleUserMode()
        {
            try
            {
                if( m_dmo != null )
                {
                    m_dmo.ToggleSingleUserMode( true );
                }  
            }
            catch( System.Exception e )
            {
                System.Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
                throw;
            }
            finally
            {
                // The finally block passes false whether or not the call with true threw, so later
                // tests run after that call.
                if( m_dmo != null )
                {
                    m_dmo.ToggleSingleUserMode( false );
                }  
            }
        }
        
        [Test()]
        public void GetSchemaVersionInfo()
        {
            try
            {
                if( m_dmo != null )
                {
                    // The database name is passed explicitly here rather than read from the
                    // instance's sourceDatabase.
                    archive.SchemaVersionInfo info = m_dmo.GetSchemaVersionInfo( m_sourceDatabase );
            
                    System.Console.WriteLine( info.major );
                    System.Console.WriteLine( info.minor );
                    System.Console.WriteLine( info.revision );
                    System.Console.WriteLine( info.changeId );
                }  
            }
            catch( System.Exception e )
            {
                System.Console.WriteLine("{0}\n{1}.{2}\n{3}", e.Message, e.Source, e.TargetSite, e.StackTrace);
                throw;
            }
        }
        
        private SQLServerDMO m_dmo = null;
        /// <summary>
        /// The tests need this named local instance and database to be reachable.
        /// </summary>
        private string m_sourceServer  = @"(local)\VALDELINDATASTORE";
        private string m_sourceDatabase = @"valdelinDb_2_B";    
	}
}
