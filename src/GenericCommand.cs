/*
 * Wraps one DbCommand from a DataFactory together with the connection it runs on. That connection
 * is either created here or shared by a caller along with a transaction. Callers set the SQL text,
 * add parameters, set their values, then call an Execute method. Each Execute method rejects an
 * unresolved "{$ns}" token, opens the connection if it is closed, traces the command and runs it.
 * Dispose closes and disposes only a connection this object created itself.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace Dataglot
{
    public class GenericCommand : IDisposable, IGenericCommand
    {
        private readonly Utils.TraceSql trace = new Utils.TraceSql();

        protected DbCommand command;
        protected DataFactory factory;
        protected DbConnection con;
        protected DbTransaction transaction;
        protected bool needToDisposeOfConnection = true;

        /// <summary>
        /// Returns an empty string rather than null while no connection exists.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (con != null)
                {
                    return con.ConnectionString;
                }

                return "";
            }
        }


        bool isUsingSharedConnection = false;

        protected DbConfigUtils config = new DbConfigUtils();

        /// <summary>
        /// When this object owns its connection, the connection is created and opened right away,
        /// so a failure to connect surfaces in the constructor.
        /// </summary>
        public GenericCommand(DataFactory targetFactory)
        {
            this.factory = targetFactory;
            this.command = this.factory.Command();
            // con is still null at this point; OpenConnection below attaches the connection to the
            // command once it exists.
            this.command.Connection = con;
            OpenConnection();

        }

        /// <summary>
        /// With a shared connection nothing is opened here; the first Execute call opens the
        /// connection if it is closed, and Dispose leaves it open. The transaction may be null.
        /// </summary>
        public GenericCommand(DataFactory targetFactory, DbConnection sharedConnection, DbTransaction transaction)
        {
            this.isUsingSharedConnection = true;

            if (sharedConnection == null)
            { throw new ArgumentException("sharedConnection is null & is required"); }

            this.factory = targetFactory;
            this.command = this.factory.Command();
            this.con = sharedConnection;

            this.command.Transaction = transaction;
            this.command.Connection = sharedConnection;

        }

        public void ComposeSql(string sql)
        {
            command.CommandText = factory.ComposeSql(sql);
        }

        /// <summary>
        /// Returns the parameter by looking it up again by name, so name must match the
        /// ParameterName the factory gives it.
        /// </summary>
        public DbParameter AddParameter(string name, DbType type)
        {
            Utils.TraceApp.Verbose(() => "Adding " + name + " with type of  " + type.ToString());
            DbParameter dParam = this.factory.Parameter(name, type);

            command.Parameters.Add(dParam);
            return command.Parameters[name];
        }

        /// <summary>
        /// A "{$ns}" still in the text at execution time means no namespace was substituted, so it
        /// is rejected before the database sees it.
        /// </summary>
        protected void ValidateSql()
        {
            //catch this forgotten situation
            if (command.CommandText.Contains("{$ns}"))
            {
                throw new InvalidOperationException("Please add to appSettings in the App.Config or web.config file the following: <add key=\"Dataglot.Namespace\" value=\"yourPrefix\"/>");
            }
        }

        protected void OpenConnection()
        {
            if (con == null)
            {
                Utils.TraceApp.Verbose("Creating a connection");
                con = this.factory.Connection();
            }

            // Only a Closed connection is opened; one already open, shared or from an earlier
            // call, is reused.
            if (con.State == ConnectionState.Closed)
            {
                Utils.TraceApp.Verbose("Opening a connection");
                con.Open();
            }


            // This runs on every execution, so the handler is removed before it is attached.
            if(con is SqlConnection) {
                Utils.TraceApp.Verbose("Registering a SqlConnection Info Message handler");
                SqlConnection sqlCon = (SqlConnection)con;
                sqlCon.InfoMessage -= new SqlInfoMessageEventHandler(SqlconInfoMessage);
                sqlCon.InfoMessage += new SqlInfoMessageEventHandler(SqlconInfoMessage);
            }

            if (command.Connection == null)
            {
                command.Connection = con;
            }

        }

        /// <summary>
        /// Receives informational messages a SqlConnection raises, such as PRINT output, and hands
        /// them to the SQL trace.
        /// </summary>
        void SqlconInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            this.trace.TraceSqlInfoMessageEventArgs(e);
        }

        //------------------ Disposable code --------------------

        public void Dispose()
        {
            // A shared connection and its transaction belong to the caller and are left untouched.
            if (this.isUsingSharedConnection == false)
            {

                // A transaction that has already committed or rolled back reports a null
                // Connection, so only one still active is committed.
                if ((this.transaction != null) && (this.transaction.Connection != null))
                {
                    Utils.TraceApp.Verbose("Committing transaction");
                    this.transaction.Commit();
                }

                if (con != null)
                {

                    if (con.State == ConnectionState.Open)
                    {
                        Utils.TraceApp.Verbose("Closing connection");

                        con.Close();
                    }

                    con.Dispose();
                }
            }

        }

        /// <summary>
        /// Returns a new string with every "{$ns}" replaced by the configured namespace; the
        /// command text is not changed.
        /// </summary>
        public string Compose(string sql)
        {
            return sql.Replace("{$ns}", this.config.Namespace());
        }

        /// <summary>
        /// An unknown name makes the indexer throw IndexOutOfRangeException. The handler then
        /// traces the parameter names that do exist and the SQL, and rethrows the original
        /// exception.
        /// </summary>
        public void Set(string name, object value)
        {
            try
            {
                command.Parameters[name].Value = value;
            }
            catch (IndexOutOfRangeException)
            {
                Utils.TraceApp.Error(() => "Was looking for " + name + ", but Parameters Collection contains only:");
                foreach (DbParameter parameter in command.Parameters)
                {
                    Utils.TraceApp.Error(parameter.ParameterName);
                }
                Utils.TraceApp.Error(() => "Sql: " + command.CommandText);
                throw;
            }
        }

        public DbDataReader ExecuteReader()
        {
            // Validation runs before opening, so text with an unresolved token never opens a
            // connection.
            ValidateSql();
            OpenConnection();
            trace.TraceCommand(command);
            return command.ExecuteReader();
        }

        public DbDataReader ExecuteReader(CommandBehavior behavior)
        {
            ValidateSql();
            OpenConnection();

            // SqlException derives from DbException, so it is caught first to get the SQL Server
            // trace; both are rethrown unchanged.
            try
            {
                trace.TraceCommand(command);
                return command.ExecuteReader(behavior);
            }
            catch (SqlException e)
            {
                trace.TraceSqlException(e, command);
                throw;
            }
            catch (DbException e)
            {
                trace.TraceDbException(e, command);
                throw;
            }
        }

        public int ExecuteNonQuery()
        {
            ValidateSql();
            OpenConnection();
            trace.TraceCommand(command);
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            ValidateSql();
            OpenConnection();
            trace.TraceCommand(command);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// TableController uses this to decide whether a cached command still needs its SQL
        /// composed.
        /// </summary>
        public bool IsInitialized()
        {
            if (string.IsNullOrEmpty(command.CommandText))
            {
                return false;
            }

            return true;
        }


    }
}
