/*
 * Archives test results from a source SQL Server database into a destination database through one
 * shared SQL-DMO connection. Callers fill the public source and destination fields and call
 * Connect. TransferSchema then creates the destination database, copies the schema of a fixed set
 * of tables and views, and records an ArchiveInfo row. TransferData runs once per test result id:
 * it copies that result's rows and, unless copy-only, deletes them from the source and marks the
 * TestResult row archived. All statements run through m_connection, with database names spliced
 * into bracketed identifiers after EscapeIdentifier; Disconnect or Dispose ends the session.
 */
namespace valdelin.ds
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections;
    using SQLDMO;

    /// <summary>
    /// Holds the connection settings and the single SQL-DMO server object that every query,
    /// transfer and property on this class goes through.
    /// </summary>
    internal class SQLServerDMO : IDisposable
    {
        /// <summary>
        /// sourceServer, sourceUserName and sourcePassword are the login passed to Connect.
        /// sourceDatabase is the name looked up in m_connection.Databases by Tables,
        /// TransferSchema, GetDbSize, ToggleSingleUserMode and the query helpers.
        /// </summary>
        public string        sourceServer     = String.Empty;
        public string        sourceUserName   = String.Empty;
        public string        sourcePassword   = String.Empty;
        public string        sourceDatabase   = String.Empty;
        /// <summary>
        /// destServer and destDatabase go into the transfer settings and into the SQL text.
        /// destDatabase is also the name of the database TransferSchema creates and the one
        /// TransferData inserts into.
        /// </summary>
        public string        destServer       = String.Empty;
        public string        destUserName     = String.Empty;
        public string        destPassword     = String.Empty;
        public string        destDatabase     = String.Empty;

        private bool         m_disposed       = false;
        /// <summary>
        /// Created with the instance and shared by every member. Anything that reads Databases or
        /// runs SQL needs Connect to have run first.
        /// </summary>
        private SQLServer2   m_connection     = new SQLServer2Class();

        /// <summary>
        /// Calls the private overload with true and suppresses finalization, so the DMO session is
        /// closed on this thread at most once.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );	
            GC.SuppressFinalize( this );	
        }

        /// <summary>
        /// DisConnect runs only on the first call and only when disposing is true. m_disposed is
        /// set after that check, so later calls do nothing.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if ( ! this.m_disposed )
            {
                if ( disposing )
                {
                    if ( null != m_connection )
                    {
                        m_connection.DisConnect();
                    }
                }	
            }		
            this.m_disposed = true;		
        }

        /// <summary>
        /// LoginSecure is set before Connect so the chosen login mode applies to this session. The
        /// source credentials are passed either way.
        /// </summary>
        public void Connect( bool i_connectSecure )
        {
            m_connection.LoginSecure = i_connectSecure;
            m_connection.Connect( sourceServer, sourceUserName, sourcePassword );
        }

        /// <summary>
        /// Does not set m_disposed, so a later Dispose still calls DisConnect on the same object.
        /// </summary>
        public void Disconnect()
        {
            if ( null != m_connection )
            {
                m_connection.DisConnect();
            }
        }

        /// <summary>
        /// Does not use m_connection. It opens a new DMO Application object and flattens the names
        /// of the registered servers in every server group. DMO collections are 1-based, hence the
        /// loops from 1 to Count inclusive. For example, groups holding 2 and 1 servers give 3
        /// names, in group order.
        /// </summary>
        public Array RegisteredServers
        {
            get
            {                
                ArrayList registeredServers = new ArrayList();
                ApplicationClass dmoApplication = new ApplicationClass();

                for ( int i = 1; i <= dmoApplication.ServerGroups.Count; ++i ) 
                {
                    for ( int i2 = 1; i2 <= dmoApplication.ServerGroups.Item( i ).RegisteredServers.Count; ++i2 ) 
                    {
                        registeredServers.Add( dmoApplication.ServerGroups.Item( i ).RegisteredServers.Item( i2 ).Name );
                    }
                }
                return registeredServers.ToArray();
            }
        }

        /// <summary>
        /// Names of all databases on the server Connect logged into. Reading this before Connect
        /// fails inside DMO.
        /// </summary>
        public Array Databases
        {
            get
            {
                ArrayList databaseCollection = new ArrayList();

                foreach ( Database2 database in m_connection.Databases )
                {
                    databaseCollection.Add( database.Name );
                }
                return databaseCollection.ToArray();
            }
        }

        /// <summary>
        /// Looks up sourceDatabase by name on the current connection and returns its table names,
        /// in collection order.
        /// </summary>
        public Array Tables
        {
            get
            {
                ArrayList tableCollection = new ArrayList();

                Database dmoDatabase = 
                    m_connection.Databases.Item( sourceDatabase, m_connection );

                foreach ( Table table in dmoDatabase.Tables )
                {
                    tableCollection.Add( table.Name );        
                }
                return tableCollection.ToArray();
            }
        }

        /// <summary>
        /// Builds the destination database, copies the schema of the listed objects into it, then
        /// writes one ArchiveInfo row there. Errors are logged and rethrown. The finally block
        /// clears single-user mode on the source database in every case where the lookup succeeded.
        /// </summary>
        public void TransferSchema()
        {
            Database2 dmoSourceDatabase = null;

            try
            {
                // Assigned inside the try so the finally block can tell whether the lookup reached
                // a database object before clearing SingleUser.
                dmoSourceDatabase = 
                    m_connection.Databases.Item( sourceDatabase, m_connection );

                // The destination login is a trusted connection. destUserName and destPassword are
                // not handed to the transfer.
                Transfer2 dmoTransfer = new Transfer2Class();

                dmoTransfer.DestServer              = destServer;
                dmoTransfer.DestDatabase            = destDatabase;                
                dmoTransfer.DestUseTrustedConnection= true;

                // Schema only: destination objects with the same names are dropped and recreated,
                // and CopyData is off, so no rows move here. TransferData fills the tables later.
                dmoTransfer.DropDestObjectsFirst    = true;
                dmoTransfer.CopySchema              = true;
                dmoTransfer.CopyData                = SQLDMO_COPYDATA_TYPE.SQLDMOCopyData_False;

                //Schema Tables
                dmoTransfer.AddObjectByName( "Applications_MD", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                // Together with Applications_MD just above, fourteen dbo user tables are named.
                // TransferData and this method insert into all of them except Archives, which is
                // written in the source database.
                dmoTransfer.AddObjectByName( "StatSourceTypes_MD", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "Stats_MD", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "SchemaVersions", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "TestResult", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "IID", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "StatConsumers", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "StatConsumerProperties", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "FilterLists", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "TestResultStats", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "Archives", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "ArchiveInfo", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "StringValuedStats", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                dmoTransfer.AddObjectByName( "ViewIIDMap", SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable, "dbo" );
                //Views
                dmoTransfer.AddObjectByName( "vwStatConsumerAttributes", SQLDMO_OBJECT_TYPE.SQLDMOObj_View, "dbo" );
                // With vwStatConsumerAttributes above, five dbo views are named explicitly.
                dmoTransfer.AddObjectByName( "vwStatsDictionary", SQLDMO_OBJECT_TYPE.SQLDMOObj_View, "dbo" );
                dmoTransfer.AddObjectByName( "vwTestResults", SQLDMO_OBJECT_TYPE.SQLDMOObj_View, "dbo" );
                dmoTransfer.AddObjectByName( "vwTestRunData", SQLDMO_OBJECT_TYPE.SQLDMOObj_View, "dbo" );
                dmoTransfer.AddObjectByName( "vwIID", SQLDMO_OBJECT_TYPE.SQLDMOObj_View, "dbo" );

                // CopyAllViews asks for every view in the source database. The Include flags add
                // the database, groups, logins, users and dependent objects to the script that the
                // transfer runs.
                dmoTransfer.CopyAllViews            = true;
                dmoTransfer.IncludeDB               = true;
                dmoTransfer.IncludeGroups           = true; 
                dmoTransfer.IncludeLogins           = true;
                dmoTransfer.IncludeUsers            = true;
                dmoTransfer.IncludeDependencies     = true;
                dmoTransfer.Script2Type             = SQLDMO_SCRIPT2_TYPE.SQLDMOScript2_Default;

                // Echoes the destination actually stored on the transfer object, which helps when
                // reading the console log of a failed run.
                Console.WriteLine("DestServer = {0}", dmoTransfer.DestServer);
                Console.WriteLine("DestDatabase = {0}", dmoTransfer.DestDatabase);
                
                // The path is relative, so it resolves against the process's current directory.
                // For a destDatabase of Arch01 the file removed is Arch01.sql.
                string scriptFile = destDatabase + ".sql";

                if (File.Exists(scriptFile))
                {
                    File.Delete(scriptFile);
                }

                // The new database is added through m_connection, that is, on the server Connect
                // logged into. This has to come before Transfer, because the transfer targets
                // DestDatabase by name.
                Database2 dmoDestinationDatabase = new Database2Class();
                dmoDestinationDatabase.Name = destDatabase;
                m_connection.Databases.Add( dmoDestinationDatabase );

                // Runs the configured schema copy from the source database object. Any failure
                // jumps to the catch, and the ArchiveInfo row below is not written.
                dmoSourceDatabase.Transfer( dmoTransfer );

                // Builds an INSERT into the destination ArchiveInfo table. The string values are
                // quoted literals, and the size from GetDbSize goes in unquoted as a number.
                StringBuilder strSql = new StringBuilder();

                strSql.Remove( 0, strSql.Length );
                strSql.Append( @"insert into [" );
                // The destination name is escaped for use inside brackets. For example, a]b
                // becomes [a]]b].
                strSql.Append( EscapeIdentifier( destDatabase ) );
                strSql.Append( @"].[dbo].[ArchiveInfo] " );
                strSql.Append( @" (SourceServerName, SourceDatabaseName, SourceDatabaseSize, UserName, ArchiveMode, SchemaTransferMechanism, DataTransferMechanism) " );
                strSql.Append( @" Values( " );
                strSql.Append( @"'" );
                // Quotes in the names are doubled. For example, a'b is written as 'a''b'.
                strSql.Append( EscapeLiteral( sourceServer ) );
                strSql.Append( @"'" );
                strSql.Append( @", " );
                strSql.Append( @"'" );
                strSql.Append( EscapeLiteral( sourceDatabase ) );
                strSql.Append( @"'" );
                strSql.Append( @", " );
                // GetDbSize looks the source database up again, which means one more DMO round
                // trip while building this statement.
                strSql.Append( GetDbSize() );
                strSql.Append( @", " );
                strSql.Append( @"'" );
                // These four values are fixed labels recorded for every archive this class
                // produces: user name, archive mode, and schema and data transfer mechanisms.
                strSql.Append( "valdelin.ds.archive" );
                strSql.Append( @"'" );
                strSql.Append( @", " );
                strSql.Append( @"'" );
                strSql.Append( "DefaultMode" );
                strSql.Append( @"'" );
                strSql.Append( @", " );
                strSql.Append( @"'" );
                strSql.Append( "SQLDMO" );
                strSql.Append( @"'" );
                strSql.Append( @", " );
                strSql.Append( @"'" );
                strSql.Append( "SQL" );
                strSql.Append( @"'" );                
                strSql.Append( @" ) " );

                ExecuteSql( strSql.ToString() );
            }
            catch ( Exception ex )
            {
                // Prints message, source, failing method and stack trace. The bare throw then
                // rethrows the same exception with its original stack.
                Console.WriteLine
                    ( "{0}\n{1}.{2}\n{3}"
                    , ex.Message
                    , ex.Source
                    , ex.TargetSite
                    , ex.StackTrace
                    );
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the source database ends up out of
                // single-user mode whatever ToggleSingleUserMode set earlier. It is skipped only
                // if the database lookup itself threw.
                if ( null != dmoSourceDatabase )
                {
                    dmoSourceDatabase.DBOption.SingleUser = false;
                }
            }
        }


        /// <summary>
        /// Returns the Size property DMO reports for sourceDatabase. TransferSchema stores it as
        /// SourceDatabaseSize.
        /// </summary>
        public int GetDbSize()
        {
            Database2 dmoSourceDatabase = 
                m_connection.Databases.Item( sourceDatabase, m_connection );

            return dmoSourceDatabase.Size;
        }

        /// <summary>
        /// Sets or clears single-user mode on the source database. A DMO failure is logged and
        /// wrapped in SingleUserModeException, with the original as inner exception and the same
        /// message.
        /// </summary>
        public void ToggleSingleUserMode( bool i_mode )
        {
            Database2 dmoSourceDatabase = 
                m_connection.Databases.Item( sourceDatabase, m_connection );

            try
            {
                dmoSourceDatabase.DBOption.SingleUser = i_mode;
            }
            catch ( Exception ex )
            {
                Console.WriteLine
                    ( "{0}\n{1}.{2}\n{3}"
                    , ex.Message
                    , ex.Source
                    , ex.TargetSite
                    , ex.StackTrace
                    );

                throw new SingleUserModeException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same DMO call as ExecuteSql but without echoing the statement to the console. It runs in
        /// whatever database context the connection currently has.
        /// </summary>
        public void ExecuteImmediate( string i_sql )
        {
            m_connection.ExecuteImmediate( i_sql, SQLDMO_EXEC_TYPE.SQLDMOExec_Default, 0 );
        }

        /// <summary>
        /// Copies every row belonging to one test result from sourceDatabase to destDatabase and
        /// records the archive in the source Archives table. When i_doCopyOnly is false it then
        /// deletes the copied detail rows from the source and stamps the TestResult row as
        /// archived. Each statement runs separately with no enclosing transaction, so a failure
        /// part-way leaves earlier statements applied.
        /// </summary>
        public void TransferData
            ( int       i_testResultId
            , bool      i_doCopyOnly
            )
        {
            StringBuilder strSql         = new StringBuilder( 255 );
            StringBuilder strInsertRule  = new StringBuilder( 255 );

            strSql.Remove( 0, strSql.Length );
            // IDENTITY_INSERT lets the copied SeqNum keep its source value. SQL Server allows only
            // one table per session to have it ON, and requires an explicit column list on the
            // insert, which is why the list follows and OFF is sent before any other table is
            // filled.
            strSql.Append( @"SET IDENTITY_INSERT [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[SchemaVersions] ON" );
            
            this.ExecuteSql( strSql.ToString() );

            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[SchemaVersions] " );
            strSql.Append( @" (SeqNum,Major,Minor,Revision,UpdatedOn,ChangeId,Notes) " );
            // Copies only the newest version row, the one with the largest SeqNum. If the source
            // holds SeqNum 1, 2 and 5, only row 5 is inserted.
            strSql.Append( @" select v1.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[SchemaVersions] as v1 " );
            strSql.Append( @" where SeqNum in ( select Max(v2.SeqNum) from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[SchemaVersions] as v2 )" );

            this.ExecuteSql( strSql.ToString() );


            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"SET IDENTITY_INSERT [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[SchemaVersions] OFF" );
            
            this.ExecuteSql( strSql.ToString() );


            // Copies the application row that the test result references through AppId. The select
            // * with no column list relies on the destination columns being in the same order as
            // the source, which the schema copy provides.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[Applications_MD] " );
            strSql.Append( @" select a.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[Applications_MD] as a " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] as t " );
            strSql.Append( @"ON a.AppId = t.AppId " );
            strSql.Append( @" where t.TestResultId = " );
            // The id is appended as an int, so it needs no quoting or escaping.
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // Copies the stat source types of the same application, matched through the test
            // result's AppId.
            strSql.Remove( 0, strSql.Length );            
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[StatSourceTypes_MD] " );
            strSql.Append( @" select sst.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StatSourceTypes_MD] as sst " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] as t " );
            strSql.Append( @"ON sst.AppId = t.AppId " );
            strSql.Append( @" where t.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // Copies the stat definitions whose StatSourceTypeId belongs to that application's
            // stat source types. The query starts from StatSourceTypes_MD but selects only s.*
            // from Stats_MD.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[Stats_MD] " );
            strSql.Append( @" select s.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StatSourceTypes_MD] as sst " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] as t " );
            strSql.Append( @"ON sst.AppId = t.AppId " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[Stats_MD] as s " );
            strSql.Append( @"ON sst.StatSourceTypeId = s.StatSourceTypeId " );
            strSql.Append( @" where t.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // The test result row itself, including its XML columns; the source copy of those
            // columns is only cleared later when not copy-only.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] " );
            strSql.Append( @" select t.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] as t " );
            strSql.Append( @" where t.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[FilterLists] " );
            strSql.Append( @" select f.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[FilterLists] as f " );
            strSql.Append( @" where f.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // IID rows are copied here by TestResultId. ViewIIDMap and TestResultStats below
            // select by these same IIDs through the source IID table.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[IID] " );
            strSql.Append( @" select i.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[IID] as i " );
            strSql.Append( @" where i.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // Mapping rows whose IID belongs to this test result, found with a subquery on the
            // source IID table.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[ViewIIDMap] " );
            strSql.Append( @" select m.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[ViewIIDMap] as m " );
            strSql.Append( @" where m.IID IN ( " );
            strSql.Append( @" select i.IID from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[IID] as i " );
            strSql.Append( @" where i.TestResultId = " );
            strSql.Append( i_testResultId );
            strSql.Append( ")" );           

            this.ExecuteSql( strSql.ToString() );


            // Stat values reached from the test result through its IIDs. A stat row is copied once
            // per matching IID join row.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[TestResultStats] " );
            strSql.Append( @" select s.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResult] as t " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[IID] as i " );
            strSql.Append( @"ON t.TestResultId = i.TestResultId " );
            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[TestResultStats] as s " );
            strSql.Append( @"ON i.IID = s.IID " );
            strSql.Append( @" where t.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // Stat consumers owned directly by the test result.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[StatConsumers] " );
            strSql.Append( @" select sc.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StatConsumers] as sc " );
            strSql.Append( @" where sc.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // Properties of those consumers, matched through StatConsumerId.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[StatConsumerProperties] " );
            strSql.Append( @" select p.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StatConsumers] as sc " );

            strSql.Append( @" INNER JOIN [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StatConsumerProperties] as p " );
            strSql.Append( @"ON sc.StatConsumerId = p.StatConsumerId " );
            strSql.Append( @" where sc.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );


            // String-valued stats owned directly by the test result.
            strSql.Remove( 0, strSql.Length );
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( destDatabase ) );
            strSql.Append( @"].[dbo].[StringValuedStats] " );
            strSql.Append( @" select s.* from [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[StringValuedStats] as s " );
            strSql.Append( @" where s.TestResultId = " );
            strSql.Append( i_testResultId );

            this.ExecuteSql( strSql.ToString() );

            // A new GUID per call identifies this archive. It is written to the source Archives
            // table, which runs even in copy-only mode, and is later stored on the TestResult row
            // when archiving.
            string strArchiveId = Guid.NewGuid().ToString();
            strSql.Remove( 0, strSql.Length );
            
            strSql.Append( @"insert into [" );
            strSql.Append( EscapeIdentifier( sourceDatabase ) );
            strSql.Append( @"].[dbo].[Archives] " );
            strSql.Append( @" (ArchiveId, ServerName, CatalogName) " );
            strSql.Append( @" Values( " );
            strSql.Append( @"'" );
            strSql.Append( strArchiveId );
            strSql.Append( @"'" );
            strSql.Append( @", " );
            strSql.Append( @"'" );
            strSql.Append( EscapeLiteral( destServer ) );
            strSql.Append( @"'" );
            strSql.Append( @", " );
            strSql.Append( @"'" );
            strSql.Append( EscapeLiteral( destDatabase ) );
            strSql.Append( @"'" );
            strSql.Append( @" ) " );

            this.ExecuteSql( strSql.ToString() );


            // Deletes run children first. TestResultStats and ViewIIDMap select their rows through
            // subqueries on IID, and StatConsumerProperties through StatConsumers. Deleting IID or
            // StatConsumers earlier would empty those subqueries and leave the child rows behind.
            // The metadata tables and SchemaVersions are not deleted.
            if ( ! i_doCopyOnly )
            {
                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[StringValuedStats] " );
                strSql.Append( @" where TestResultId = " );
                strSql.Append( i_testResultId );

                this.ExecuteSql( strSql.ToString() );



                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[FilterLists] " );
                strSql.Append( @" where TestResultId = " );
                strSql.Append( i_testResultId );

                this.ExecuteSql( strSql.ToString() );



                // Removes the stats of every IID belonging to this test result while the IID rows
                // still exist.
                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[TestResultStats] " );
                strSql.Append( @" where IID in ( " );
                strSql.Append( @" select i.IID from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[IID] as i " );
                strSql.Append( @" where i.TestResultId = " );
                strSql.Append( i_testResultId );
                strSql.Append( @" ) " );

                this.ExecuteSql( strSql.ToString() );



                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[ViewIIDMap] " );
                strSql.Append( @" where IID IN ( " );
                strSql.Append( @" select i.IID from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[IID] as i " );
                strSql.Append( @" where i.TestResultId = " );
                strSql.Append( i_testResultId );
                strSql.Append( ")" );           

                this.ExecuteSql( strSql.ToString() );



                // Safe to remove now that both tables looking rows up through IID have been
                // cleared.
                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[IID] " );
                strSql.Append( @" where TestResultId = " );
                strSql.Append( i_testResultId );

                this.ExecuteSql( strSql.ToString() );



                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[StatConsumerProperties] " );
                strSql.Append( @" where StatConsumerId in ( " );
                strSql.Append( @" select i.StatConsumerId from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[StatConsumers] as i " );
                strSql.Append( @" where i.TestResultId = " );
                strSql.Append( i_testResultId );
                strSql.Append( @" ) " );

                this.ExecuteSql( strSql.ToString() );



                strSql.Remove( 0, strSql.Length );
                strSql.Append( @"delete from [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[StatConsumers] " );
                strSql.Append( @" where TestResultId = " );
                strSql.Append( i_testResultId );

                this.ExecuteSql( strSql.ToString() );


                // The TestResult row is kept but stripped of its XML columns and marked archived,
                // with this call's ArchiveId and the server's current time. Setting IsArchived to
                // 1 removes it from GetUnarchivedTestResultIds and
                // GetOldestUnArchivedTestResultId, and the ArchiveId lets GetArchiveInfo join to
                // the Archives row written above.
                strSql.Remove( 0, strSql.Length );
                strSql.Append( @" update [" );
                strSql.Append( EscapeIdentifier( sourceDatabase ) );
                strSql.Append( @"].[dbo].[TestResult] " );
                strSql.Append( @" set TestXml = null, AppTestXml = null, ReporterXmd = null " );
                strSql.Append( @" , IsArchived = 1 " );
                strSql.Append( @" , ArchiveId = " );
                strSql.Append( @"'" );
                strSql.Append( strArchiveId );
                strSql.Append( @"'" );
                strSql.Append( @" , ArchivedOn = (getdate()) " );
                strSql.Append( @" where TestResultId = " );
                strSql.Append( i_testResultId );

                this.ExecuteSql( strSql.ToString() );
            }            
        }

        /// <summary>
        /// Every statement built by TransferData and TransferSchema goes through here, so the
        /// console shows the exact SQL before it runs.
        /// </summary>
        private void ExecuteSql( string i_sql )
        {
            Console.WriteLine( i_sql );
            m_connection.ExecuteImmediate( i_sql, SQLDMO_EXEC_TYPE.SQLDMOExec_Default, 0 );
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted literal. For example, it's
        /// becomes it''s. A null input is returned as null, and StringBuilder.Append of a null
        /// string appends nothing.
        /// </summary>
        private static string EscapeLiteral( string i_value )
        {
            return ( null == i_value ) ? i_value : i_value.Replace( "'", "''" );
        }

        /// <summary>
        /// Doubles closing brackets so the name can sit inside [ ]. For example, x]y becomes x]]y.
        /// Null is returned unchanged.
        /// </summary>
        private static string EscapeIdentifier( string i_value )
        {
            return ( null == i_value ) ? i_value : i_value.Replace( "]", "]]" );
        }

        /// <summary>
        /// Returns the TestResultId of every row with IsArchived = 0, boxed in an ArrayList. An
        /// empty result gives an empty list, not null.
        /// </summary>
        public ArrayList GetUnarchivedTestResultIds()
        {
            ArrayList       ids = null;
            string          strSql = string.Empty;
            Database2       dmoSourceDatabase = null;

            try
            {
                dmoSourceDatabase = 
                    m_connection.Databases.Item( sourceDatabase, m_connection );

                strSql = "Select TestResultId From TestResult Where IsArchived = 0";

                // Runs through the source database object, so the unqualified TestResult name
                // resolves in sourceDatabase.
                QueryResults results = dmoSourceDatabase.ExecuteWithResults( strSql, 0 );

                ids = new ArrayList();
                // QueryResults rows and columns are 1-based, so the loop runs from 1 to Rows
                // inclusive and reads column 1 of each row.
                for ( int i = 1; i <= results.Rows; i++ )
                {
                    ids.Add( results.GetColumnLong( i, 1 ) );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine
                    ( "{0}\n{1}.{2}\n{3}"
                    , ex.Message
                    , ex.Source
                    , ex.TargetSite
                    , ex.StackTrace
                    );
                throw;
            }
            return ids;
        }

        /// <summary>
        /// Smallest TestResultId still unarchived. The value stays 0 if the query returns no rows.
        /// </summary>
        public int GetOldestUnArchivedTestResultId()
        {
            int         testResultId = 0;
            string      strSql       = string.Empty;
            Database2   dmoSourceDatabase = null;

            try
            {
                dmoSourceDatabase = 
                    m_connection.Databases.Item( sourceDatabase, m_connection );

                strSql = "Select Min(TestResultId) From TestResult Where IsArchived = 0";

                QueryResults results = dmoSourceDatabase.ExecuteWithResults( strSql, 0 );

                if ( 0 < results.Rows )
                {
                    testResultId = results.GetColumnLong( 1, 1 );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine
                    ( "{0}\n{1}.{2}\n{3}"
                    , ex.Message
                    , ex.Source
                    , ex.TargetSite
                    , ex.StackTrace
                    );
                throw;
            }
            return testResultId;
        }

        /// <summary>
        /// Reads archive status for one test result from the source database. The LEFT OUTER JOIN
        /// still returns the TestResult row when no Archives row matches. If no TestResult row
        /// exists, the returned object keeps its default values, including testResultId.
        /// </summary>
        public archive.ArchiveInfo GetArchiveInfo
            ( int       i_testResultId
            )
        {
            archive.ArchiveInfo ai = new archive.ArchiveInfo();

            StringBuilder strSql = new StringBuilder( 255 );

            strSql.Append(
@" select tr.IsArchived, tr.ArchiveId, tr.ArchivedOn, a.ServerName, a.CatalogName 
                        from TestResult as tr LEFT OUTER JOIN Archives a ON tr.ArchiveId = a.ArchiveId
                        where TestResultId = " );
            strSql.Append( i_testResultId );

            Database2 dmoSourceDatabase = 
                m_connection.Databases.Item( sourceDatabase, m_connection );

            QueryResults results = 
                dmoSourceDatabase.ExecuteWithResults( strSql.ToString(), 0 );

            if ( 0 < results.Rows )
            {
                ai.testResultId         = i_testResultId;
                // Column positions follow the select list: IsArchived, ArchiveId, ArchivedOn,
                // ServerName, CatalogName. The remaining four are read only when IsArchived is 1,
                // otherwise they keep their defaults.
                ai.isArchived           = results.GetColumnLong( 1, 1 );
                if ( 1 == ai.isArchived )
                {
                    ai.archiveId            = results.GetColumnString( 1, 2 );
                    ai.archivedOn           = results.GetColumnDate( 1, 3 );
                    ai.serverName           = results.GetColumnString( 1, 4 );
                    ai.catalogName          = results.GetColumnString( 1, 5 );
                }
            }

            return ai;
        }

        /// <summary>
        /// This api is used only for Unit-test. Target database 'i_dbName' has to be already open through connection.
        /// </summary>
        public archive.SchemaVersionInfo GetSchemaVersionInfo
          (   string i_dbName
            )
        {
            // Uses the same latest-SeqNum selection that TransferData copies. The query is run
            // through the database object for i_dbName itself, so it can be pointed at either the
            // source or a destination database. If the table is empty, the returned object keeps
            // its default values.
            archive.SchemaVersionInfo sv = new archive.SchemaVersionInfo();

            StringBuilder strSql = new StringBuilder( 255 );

            strSql.Append( @" select v1.Major, v1.Minor, v1.Revision, v1.ChangeId from [" );
            strSql.Append( EscapeIdentifier( i_dbName ) );
            strSql.Append( @"].[dbo].[SchemaVersions] as v1 " );
            strSql.Append( @" where SeqNum in ( select Max(v2.SeqNum) from [" );
            strSql.Append( EscapeIdentifier( i_dbName ) );
            strSql.Append( @"].[dbo].[SchemaVersions] as v2 )" );

            Database2 dmoSourceDatabase = m_connection.Databases.Item( i_dbName, m_connection );

            QueryResults results = 
                dmoSourceDatabase.ExecuteWithResults( strSql.ToString(), 0 );

            if ( 0 < results.Rows )
            {
                sv.major                = results.GetColumnLong( 1, 1 );
                sv.minor                = results.GetColumnLong( 1, 2 );
                sv.revision             = results.GetColumnLong( 1, 3 );
                sv.changeId             = results.GetColumnString( 1, 4 );
            }

            return sv;
        }
    }
}
