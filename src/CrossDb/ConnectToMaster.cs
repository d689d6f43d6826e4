/*
 * Finds and opens a local SQL Server connection on the master catalog, then lists, creates and
 * drops databases through it. GuessConnectionStringAndConnect picks an instance from the network
 * enumeration and stores the resulting connection string in the shared con field. The
 * parameterless ListDbs, RemoveDataBase and AddDataBase then reuse con, while the overloads taking
 * a connection work on the caller's connection instead. RemoveDataBase runs against con as it
 * stands, so con has to be opened first, for example through GuessConnectionStringAndConnect or
 * ListDbs. CreateDatabaseIfNeeded combines listing and creating, and returns a connection string
 * pointed at the target database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Data.Sql;
using System.Data;
using System.IO;


namespace Dataglot.CrossDb
{
	/// <summary>
	/// Works only against SQL Server through the SqlClient factory, and keeps one connection that
	/// is shared by the parameterless overloads; Dispose closes it.
	/// </summary>
	public class ConnectToMaster : IDisposable
	{
		/// <summary>
		/// Resolved once per instance; every connection, builder and command below comes from this
		/// factory, and the casts to SqlConnection rely on that.
		/// </summary>
		DbProviderFactory provider = DbProviderFactories.GetFactory("System.Data.SqlClient");

		/// <summary>
		/// Created in the constructor but not opened; its connection string stays empty until
		/// GuessConnectionStringAndConnect sets it or ListDbs replaces it.
		/// </summary>
		DbConnection con;

		public ConnectToMaster()
		{
			con = provider.CreateConnection();
		}

		public void Dispose()
		{
			if (con != null)
				con.Dispose();
		}

		public string GuessConnectionStringAndConnect()
		{
			// con is null only when the factory's CreateConnection returned null in the
			// constructor.
			if (con == null)
			{
				throw new InvalidOperationException("This provider.CreateConnection() returned null, maybe this provider doesn't support this.");
			}

			// Queries the network for visible SQL Server instances; the returned table carries
			// ServerName, InstanceName and Version columns, among others.
			DataTable dt = SqlDataSourceEnumerator.Instance.GetDataSources();

			string instanceName = "";

			// Keeps instances on this machine whose major version exceeds 8, counting an empty
			// Version as 0; for example Version 10.50.1600.1 has Major 10 and is kept, while
			// 8.00.194 is dropped.
			IEnumerable<object> instancesNewerThan2000 = from  r in dt.Rows.Cast<DataRow>() where r["ServerName"].ToString() == Environment.MachineName && (r["Version"].ToString()==""?0:new Version(r["Version"].ToString()).Major) > 8 select r["InstanceName"];

			if (instancesNewerThan2000.Count() > 0)
			{
				// The first match is addressed as a named instance on the local machine, e.g. an
				// InstanceName of SQL2008 gives .\SQL2008.
				instanceName = @".\" + instancesNewerThan2000.First();
			}

			if (string.IsNullOrEmpty(instanceName))
			{
				// With no matching instance, the default Express instance name is tried.
				instanceName = @".\SQLEXPRESS";
			}

			con.ConnectionString = GuessConnectionString(instanceName);

			try
			{
				// Opening can take up to the 5-second Connect Timeout set in
				// GuessConnectionString.
				con.Open();
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				// Only the "instance not found" message triggers a retry on the default instance
				// "."; any other SqlException is rethrown.
				if (ex.Message.Contains("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: SQL Network Interfaces, error: 26 - Error Locating Server/Instance Specified)"))
				{
					// A failure of this second Open is not caught and reaches the caller.
					con.ConnectionString = GuessConnectionString(".");
					con.Open();
				}
				else
				{
					throw;
				}


			}
			// The returned string is the one stored in con, so later parameterless calls reuse
			// this open connection.
			return con.ConnectionString;
		}

		/// <summary>
		/// Builds a master-catalog connection string with Windows authentication; only Data Source
		/// varies between calls, e.g. "." for the local default instance.
		/// </summary>
		public string GuessConnectionString(string server)
		{
			DbConnectionStringBuilder cStrBuilder = provider.CreateConnectionStringBuilder();
			if (cStrBuilder == null)
			{
				throw new InvalidOperationException("This provider.CreateConnectionStringBuilder returned null, maybe this provider doesn't support this.");
			}
			cStrBuilder.Add("Data Source", server);
			cStrBuilder.Add("Initial Catalog", "master");
			cStrBuilder.Add("Integrated Security", "SSPI");
			// The short timeout keeps a failed probe of a missing instance brief before the
			// fallback in GuessConnectionStringAndConnect.
			cStrBuilder.Add("Connect Timeout", 5);

			return cStrBuilder.ConnectionString;
		}

		/// <summary>
		/// Returns the name of each database on the server the connection reaches, in the order the
		/// reader yields them.
		/// </summary>
		public List<string> ListDbs(DbConnection predeterminedConnection)
		{
			// A connection not on master is repointed to master on the local SQLExpress instance;
			// a fresh con with an empty connection string reports an empty Database and is
			// repointed too.
			if (predeterminedConnection.Database != "master")
				predeterminedConnection.ConnectionString = "Data Source=.\\SQLExpress;Initial Catalog=master;Integrated Security=SSPI;";
			
			// Only a Closed connection is opened; the connection stays open after the method
			// returns.
			if (predeterminedConnection.State == System.Data.ConnectionState.Closed)
				predeterminedConnection.Open();

			List<string> ret = new List<string>();
			using (DbCommand cmd = provider.CreateCommand())
			{
				cmd.Connection = predeterminedConnection;

				cmd.CommandText = "SELECT name FROM master..sysdatabases";

				// One result set is expected, and GetString(0) reads its name column.
				using (DbDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
				{

					while (reader.Read())
					{
						ret.Add(reader.GetString(0));
					}
				}
			}

			return ret;
		}

		public List<string> ListDbs()
		{
			// con is set in the constructor, so this branch runs only when the factory returned no
			// connection, and then GuessConnectionStringAndConnect throws.
			if (con == null )
				GuessConnectionStringAndConnect();


			return ListDbs (con);
		}

		/// <summary>
		/// Drops the named database if it exists, running on con as it is; con is expected to be
		/// open already.
		/// </summary>
		public void RemoveDataBase(string name)
		{
			// The name arrives as a parameter and reaches DROP DATABASE only through QUOTENAME,
			// which brackets it; when no database of that name exists nothing runs.
			string sql = @"IF  EXISTS (SELECT name FROM sys.databases WHERE name = @name)
BEGIN
    DECLARE @drop NVARCHAR(300)
    SET @drop = N'DROP DATABASE ' + QUOTENAME(@name)
    EXEC(@drop)
END";
			using (DbCommand cmd = provider.CreateCommand())
			{
				cmd.Connection = con;
				System.Data.SqlClient.SqlConnection sqlCon = (System.Data.SqlClient.SqlConnection)con;
				// Removing before adding leaves exactly one copy of the handler attached however
				// many times this runs, since delegates for the same method and target compare
				// equal.
				sqlCon.InfoMessage -= new System.Data.SqlClient.SqlInfoMessageEventHandler(sqlcon_InfoMessage);
				sqlCon.InfoMessage += new System.Data.SqlClient.SqlInfoMessageEventHandler(sqlcon_InfoMessage);
				cmd.CommandText = sql;

				DbParameter parameter = cmd.CreateParameter();
				parameter.ParameterName = "@name";
				parameter.DbType = DbType.String;
				// A null name becomes DBNull, so name = @name matches no row and nothing is
				// dropped.
				parameter.Value = (object)name ?? DBNull.Value;
				cmd.Parameters.Add(parameter);

				cmd.ExecuteNonQuery();
			}
		}

		void OpenIfClosed(DbConnection connection)
		{
			if (connection.State == ConnectionState.Closed)
				connection.Open();
		}

		/// <summary>
		/// Creates a database whose files sit next to master's data file and returns the name
		/// actually used.
		/// </summary>
		public string AddDataBase(string name, DbConnection predeterminedConnection)
		{
			OpenIfClosed(predeterminedConnection);

			// Hyphens become underscores, so my-db is created as my_db and that is the returned
			// name.
			name = name.Replace("-", "_");

			// Before the name is placed into the SQL text by string.Format below, anything but
			// word characters is rejected; an empty name still passes the pattern.
			if (!Regex.IsMatch(name, @"^\w*$"))
				throw new ArgumentException("Database name may only contain letters, digits and underscores.", "name");

			// The server computes the data folder from master's primary file: for
			// C:\Data\master.mdf, CHARINDEX gives 9, SUBSTRING keeps the first 8 characters,
			// C:\Data\, and my_db gets C:\Data\my_db.mdf and C:\Data\my_db_log.ldf, both growing
			// by 10%.
			string sql = string.Format(
				@"
DECLARE @dbname NVARCHAR(100)
SET @dbname = '{0}'
DECLARE @DATADIR NVARCHAR(500)
SET @DATADIR = (SELECT SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1)
                  FROM master.sys.master_files
                  WHERE database_id = 1 AND file_id = 1)
DECLARE @datafile NVARCHAR(4000)
                  
/*
CREATE DATABASE [some_db] ON  PRIMARY 
( NAME = N'some_db', FILENAME = @File , SIZE = 2048KB , FILEGROWTH = 1024KB )
 LOG ON 
( NAME = N'some_db_log', FILENAME = N'c:\Program Files (x86)\Microsoft SQL Server\MSSQL.1\MSSQL\DATA\some_db_log.ldf' , SIZE = 1024KB , FILEGROWTH = 10%)

-- SIZE = 1024, -- use default, same as model.
-- SIZE = 1024, 
*/

declare @sql nvarchar(4000)
set @sql = 'CREATE DATABASE [' + @dbname + +']  
        ON (NAME = ' + @dbname + ', 
                FILENAME = ''' + + @DATADIR + @dbname + '.mdf'',  FILEGROWTH = 10%) 
        LOG ON (NAME = ''' + @dbname + '_log'', 
                        FILENAME = ''' + @DATADIR + @dbname  + '_log.ldf'', 
                        
                        FILEGROWTH = 10%)'
PRINT @SQL
EXEC(@sql)", name);

			using (DbCommand cmd = provider.CreateCommand())
			{
				cmd.Connection = predeterminedConnection;

				// The cast requires a SqlConnection; the handler is attached once as in
				// RemoveDataBase, and the empty sqlcon_InfoMessage receives the script's PRINT
				// output.
				System.Data.SqlClient.SqlConnection sqlCon = (System.Data.SqlClient.SqlConnection)predeterminedConnection;
				sqlCon.InfoMessage -= new System.Data.SqlClient.SqlInfoMessageEventHandler(sqlcon_InfoMessage);
				sqlCon.InfoMessage += new System.Data.SqlClient.SqlInfoMessageEventHandler(sqlcon_InfoMessage);

				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();

			}


			// Returns the possibly rewritten name, which CreateDatabaseIfNeeded compares with the
			// requested one.
			return name;
		}

		public string AddDataBase(string name)
		{
			return AddDataBase(name, con);
		}

		/// <summary>
		/// Attached in RemoveDataBase and AddDataBase; it does nothing with the messages it
		/// receives.
		/// </summary>
		private void sqlcon_InfoMessage(object sender, System.Data.SqlClient.SqlInfoMessageEventArgs e)
		{
		}

		/// <summary>
		/// Returns a connection string for databaseName, creating the database first when ListDbs
		/// does not report it.
		/// </summary>
		public string CreateDatabaseIfNeeded(System.Data.SqlClient.SqlConnection predeterminedConnection, string databaseName)
		{
			// Captured before ListDbs runs, since ListDbs may overwrite the connection's own
			// string.
			string connString = predeterminedConnection.ConnectionString;

			if (ListDbs(predeterminedConnection).Contains(databaseName))
			{
				// Only the exact text Initial Catalog=master is replaced; a string spelling it
				// otherwise comes back unchanged.
				connString = connString.Replace("Initial Catalog=master", "Initial Catalog=" + databaseName);
			}
			else
			{
				string newdb = AddDataBase(databaseName, predeterminedConnection);

				// For example my-db is created as my_db, which differs from the requested name, so
				// this throws after the database exists.
				if (newdb != databaseName)
				{
					throw new InvalidOperationException("Expected name of " + databaseName);
				}

				connString = connString.Replace("Initial Catalog=master", "Initial Catalog=" + newdb);
			}

			return connString;
		}
	}
}
