// Stand-in for SQL-DMO, the COM library that drives SQL Server, which can't be had here. It has
// only the members that valdelin.ds.SQLServerDMO calls and hands the work on to SQLite: a server
// is a folder under the folder that SQLDMO_DATA names, each database one SQLite file in it.
namespace SQLDMO
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;

    public enum SQLDMO_COPYDATA_TYPE { SQLDMOCopyData_False }
    public enum SQLDMO_OBJECT_TYPE { SQLDMOObj_UserTable, SQLDMOObj_View }
    public enum SQLDMO_SCRIPT2_TYPE { SQLDMOScript2_Default }
    public enum SQLDMO_EXEC_TYPE { SQLDMOExec_Default }

    /// <summary>
    /// A connection to a server. Credentials are not checked.
    /// </summary>
    public class SQLServer2
    {
        public bool LoginSecure = false;

        internal string m_folder = null;

        private static List<SQLServer2> s_connected = new List<SQLServer2>();
        private static Regex s_threePartName = new Regex( @"\[([^\]]+)\]\.\[dbo\]\." );
        private static Regex s_identityInsert = new Regex( @"^\s*SET\s+IDENTITY_INSERT\b", RegexOptions.IgnoreCase );

        /// <summary>
        /// Fails when the server's folder is missing, as connecting to a missing server does.
        /// </summary>
        public void Connect( string i_serverName, string i_login, string i_password )
        {
            string folder = ServerFolder( i_serverName );
            if ( ! Directory.Exists( folder ) )
            {
                throw new InvalidOperationException( "SQL Server " + i_serverName + " does not exist." );
            }
            m_folder = folder;
            lock ( s_connected ) { s_connected.Add( this ); }
        }

        public void DisConnect()
        {
            lock ( s_connected ) { s_connected.Remove( this ); }
        }

        public Databases Databases
        {
            get { return new Databases( this ); }
        }

        /// <summary>
        /// The exec type and length are ignored here, and no database is attached, so only
        /// three-part names reach tables; SQL-DMO uses the length to bound the batch and the type
        /// to choose how it runs.
        /// </summary>
        public void ExecuteImmediate( string i_sql, SQLDMO_EXEC_TYPE i_type, int i_length )
        {
            Execute( null, i_sql );
        }

        internal static string DataFolder
        {
            get { return Environment.GetEnvironmentVariable( "SQLDMO_DATA" ) ?? "."; }
        }

        /// <summary>
        /// (local)\VALDELINDATASTORE lives in the folder (local)_VALDELINDATASTORE.
        /// </summary>
        internal static string ServerFolder( string i_serverName )
        {
            return Path.Combine( DataFolder, Regex.Replace( i_serverName, @"[\\/:]", "_" ) );
        }

        internal bool OthersConnected()
        {
            lock ( s_connected ) { return s_connected.Exists( c => c != this && c.m_folder == m_folder ); }
        }

        internal static SqliteConnection Open( string i_file )
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = i_file;
            builder.Pooling    = false;

            SqliteConnection connection = new SqliteConnection( builder.ToString() );
            connection.Open();
            connection.CreateFunction( "getdate", () => DateTime.Now );
            return connection;
        }

        /// <summary>
        /// Runs i_sql with i_database, when given, attached first so that unqualified names reach
        /// its tables; each database named [db].[dbo].[table] is attached as db.
        /// </summary>
        internal QueryResults Execute( string i_database, string i_sql )
        {
            QueryResults results = new QueryResults();

            // SQLite takes explicit values for any column, so there is nothing to switch.
            if ( s_identityInsert.IsMatch( i_sql ) )
            {
                return results;
            }

            List<string> names = new List<string>();
            if ( null != i_database )
            {
                names.Add( i_database );
            }
            foreach ( Match match in s_threePartName.Matches( i_sql ) )
            {
                if ( ! names.Contains( match.Groups[ 1 ].Value ) )
                {
                    names.Add( match.Groups[ 1 ].Value );
                }
            }

            using ( SqliteConnection connection = Open( ":memory:" ) )
            {
                foreach ( string name in names )
                {
                    SqliteCommand attach = connection.CreateCommand();
                    attach.CommandText = "attach database @file as @name";
                    attach.Parameters.AddWithValue( "@file", Databases.Item( name, null ).FileName );
                    attach.Parameters.AddWithValue( "@name", name );
                    attach.ExecuteNonQuery();
                }

                SqliteCommand command = connection.CreateCommand();
                command.CommandText = s_threePartName.Replace( i_sql, "[$1]." );
                using ( SqliteDataReader reader = command.ExecuteReader() )
                {
                    while ( reader.Read() )
                    {
                        object[] row = new object[ reader.FieldCount ];
                        reader.GetValues( row );
                        results.m_rows.Add( row );
                    }
                }
            }
            return results;
        }
    }

    public class SQLServer2Class : SQLServer2
    {
    }

    /// <summary>
    /// The databases of a server, one SQLite file each.
    /// </summary>
    public class Databases : IEnumerable
    {
        private SQLServer2 m_server;

        internal Databases( SQLServer2 i_server )
        {
            m_server = i_server;
        }

        /// <summary>
        /// Fails when the database is missing.
        /// </summary>
        public Database2 Item( object i_index, object i_owner )
        {
            Database2 database = new Database2Class();
            database.Name     = Convert.ToString( i_index );
            database.m_server = m_server;
            if ( ! File.Exists( database.FileName ) )
            {
                throw new ArgumentException( "Database " + database.Name + " does not exist." );
            }
            return database;
        }

        /// <summary>
        /// Creates an empty database; fails when one of that name exists.
        /// </summary>
        public void Add( Database2 i_database )
        {
            i_database.m_server = m_server;
            new FileStream( i_database.FileName, FileMode.CreateNew ).Dispose();
        }

        public IEnumerator GetEnumerator()
        {
            foreach ( string file in Directory.GetFiles( m_server.m_folder, "*.db" ) )
            {
                yield return Item( Path.GetFileNameWithoutExtension( file ), null );
            }
        }
    }

    public class Database
    {
        public string Name = String.Empty;

        internal SQLServer2 m_server = null;

        internal string FileName
        {
            get { return Path.Combine( m_server.m_folder, Name + ".db" ); }
        }

        /// <summary>
        /// Size in megabytes.
        /// </summary>
        public int Size
        {
            // Only the SQLite file's length counts, rounded down to whole megabytes, so a file
            // under 1 MB reads as 0; SQL Server reports the space allocated to the database's
            // files.
            get { return (int) ( new FileInfo( FileName ).Length / ( 1024 * 1024 ) ); }
        }

        public IEnumerable Tables
        {
            get
            {
                ArrayList tables = new ArrayList();
                using ( SqliteConnection connection = SQLServer2.Open( FileName ) )
                {
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "select name from sqlite_master where type = @type";
                    command.Parameters.AddWithValue( "@type", "table" );
                    using ( SqliteDataReader reader = command.ExecuteReader() )
                    {
                        while ( reader.Read() )
                        {
                            Table table = new Table();
                            table.Name = reader.GetString( 0 );
                            tables.Add( table );
                        }
                    }
                }
                return tables;
            }
        }

        public DBOption DBOption
        {
            get { return new DBOption( m_server ); }
        }

        public QueryResults ExecuteWithResults( string i_sql, int i_length )
        {
            return m_server.Execute( Name, i_sql );
        }

        /// <summary>
        /// Copies the schema of each object added by name into DestDatabase on DestServer, dropping
        /// objects of those names there first when DropDestObjectsFirst is set. No rows are copied.
        /// </summary>
        public void Transfer( Transfer2 i_transfer )
        {
            SQLServer2 destServer = new SQLServer2Class();
            destServer.m_folder = SQLServer2.ServerFolder( i_transfer.DestServer );

            using ( SqliteConnection source = SQLServer2.Open( FileName ) )
            using ( SqliteConnection dest = SQLServer2.Open( destServer.Databases.Item( i_transfer.DestDatabase, null ).FileName ) )
            {
                foreach ( string name in i_transfer.m_objects )
                {
                    SqliteCommand read = source.CreateCommand();
                    read.CommandText = "select type, sql from sqlite_master where name = @name and type in ( 'table', 'view' )";
                    read.Parameters.AddWithValue( "@name", name );

                    string type, sql;
                    using ( SqliteDataReader reader = read.ExecuteReader() )
                    {
                        if ( ! reader.Read() )
                        {
                            throw new InvalidOperationException( "Object " + name + " does not exist in database " + Name + "." );
                        }
                        type = reader.GetString( 0 );
                        sql  = reader.GetString( 1 );
                    }

                    SqliteCommand write = dest.CreateCommand();
                    if ( i_transfer.DropDestObjectsFirst )
                    {
                        write.CommandText = "drop " + type + " if exists [" + name + "]";
                        write.ExecuteNonQuery();
                    }
                    write.CommandText = sql;
                    write.ExecuteNonQuery();
                }
            }
        }
    }

    public class Database2 : Database
    {
    }

    public class Database2Class : Database2
    {
    }

    public class Table
    {
        public string Name = String.Empty;
    }

    public class DBOption
    {
        private SQLServer2 m_server;

        internal DBOption( SQLServer2 i_server )
        {
            m_server = i_server;
        }

        /// <summary>
        /// Switching on fails while another connection to the server is open, as SQL Server
        /// refuses single-user mode while other users are connected.
        /// </summary>
        public bool SingleUser
        {
            // Setting the option changes nothing in this stub; it only checks for connections. Any
            // other connection to the same server folder blocks it, including one to another
            // database, whereas SQL Server checks only for users of this database and actually
            // switches its mode.
            set
            {
                if ( value && m_server.OthersConnected() )
                {
                    throw new InvalidOperationException( "Other users are connected; the database cannot be set to single-user mode." );
                }
            }
        }
    }

    /// <summary>
    /// Transfer reads only DestServer, DestDatabase, DropDestObjectsFirst and the added names. The
    /// other settings, such as CopyAllViews, IncludeDependencies, IncludeUsers and
    /// DestUseTrustedConnection, change nothing here, though SQL-DMO's transfer acts on them.
    /// </summary>
    public class Transfer2
    {
        public string               DestServer                = String.Empty;
        public string               DestDatabase              = String.Empty;
        public bool                 DestUseTrustedConnection  = false;
        public bool                 DropDestObjectsFirst      = false;
        public bool                 CopySchema                = false;
        public SQLDMO_COPYDATA_TYPE CopyData                  = SQLDMO_COPYDATA_TYPE.SQLDMOCopyData_False;
        public bool                 CopyAllViews              = false;
        public bool                 IncludeDB                 = false;
        public bool                 IncludeGroups             = false;
        public bool                 IncludeLogins             = false;
        public bool                 IncludeUsers              = false;
        public bool                 IncludeDependencies       = false;
        public SQLDMO_SCRIPT2_TYPE  Script2Type               = SQLDMO_SCRIPT2_TYPE.SQLDMOScript2_Default;

        internal List<string>       m_objects                 = new List<string>();

        /// <summary>
        /// The object type and owner are dropped; Transfer later finds the object by name alone, as
        /// a table or a view.
        /// </summary>
        public void AddObjectByName( string i_name, SQLDMO_OBJECT_TYPE i_type, string i_owner )
        {
            m_objects.Add( i_name );
        }
    }

    public class Transfer2Class : Transfer2
    {
    }

    /// <summary>
    /// Rows and columns are indexed from 1; a NULL reads as 0 or an empty string.
    /// </summary>
    public class QueryResults
    {
        internal List<object[]> m_rows = new List<object[]>();

        public int Rows
        {
            get { return m_rows.Count; }
        }

        public int GetColumnLong( int i_row, int i_column )
        {
            object value = m_rows[ i_row - 1 ][ i_column - 1 ];
            return ( value is DBNull ) ? 0 : Convert.ToInt32( value );
        }

        public string GetColumnString( int i_row, int i_column )
        {
            return Convert.ToString( m_rows[ i_row - 1 ][ i_column - 1 ] );
        }

        public DateTime GetColumnDate( int i_row, int i_column )
        {
            object value = m_rows[ i_row - 1 ][ i_column - 1 ];
            return ( value is DBNull ) ? DateTime.MinValue : Convert.ToDateTime( value, CultureInfo.InvariantCulture );
        }
    }

    /// <summary>
    /// One server group whose registered servers are the server folders.
    /// </summary>
    public class ApplicationClass
    {
        public DmoCollection<ServerGroup> ServerGroups
        {
            get
            {
                ServerGroup group = new ServerGroup();
                foreach ( string folder in Directory.GetDirectories( SQLServer2.DataFolder ) )
                {
                    RegisteredServer server = new RegisteredServer();
                    server.Name = Path.GetFileName( folder );
                    group.RegisteredServers.m_items.Add( server );
                }
                DmoCollection<ServerGroup> groups = new DmoCollection<ServerGroup>();
                groups.m_items.Add( group );
                return groups;
            }
        }
    }

    public class ServerGroup
    {
        public DmoCollection<RegisteredServer> RegisteredServers = new DmoCollection<RegisteredServer>();
    }

    public class RegisteredServer
    {
        public string Name = String.Empty;
    }

    /// <summary>
    /// Indexed from 1, as SQL-DMO's collections are.
    /// </summary>
    public class DmoCollection<T>
    {
        internal List<T> m_items = new List<T>();

        public int Count
        {
            get { return m_items.Count; }
        }

        public T Item( int i_index )
        {
            return m_items[ i_index - 1 ];
        }
    }
}
