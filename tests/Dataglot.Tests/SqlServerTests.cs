/*
 * Runs the Dataglot data-access classes against a SQL Server-compatible process launched under
 * mono. SqlServerStandIn picks a free local port, clears a folder named after that port, starts
 * the process and waits for its first output line, then exposes a master connection string. xUnit
 * builds it once and hands it to every SqlServerTests constructor. Tests that create tables first
 * get their own named database through Database.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dataglot.CrossDb;
using Xunit;

namespace Dataglot.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in (stubs/SqlServer) on a free port with an empty folder.
	/// </summary>
	public class SqlServerStandIn : IDisposable
	{
		readonly Process process;

		public SqlServerStandIn()
		{
			// Binding to port 0 lets the OS pick a free loopback port, and the listener is stopped
			// right away so the child process can bind that same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			string folder = Path.Combine(Path.GetTempPath(), "dataglot-sqlserver-" + port);
			// Any folder left from an earlier run on the same port is removed, so the process
			// starts from an empty folder.
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
			// The executable is found by climbing five directories up from the test output
			// directory.
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SqlServer/bin/Debug/net48/SqlServer.exe"));
			// The port and folder go in as the two arguments, and standard output is redirected so
			// the next line can read it.
			this.process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the process writes its first line, so no test connects before the
			// process has produced output.
			this.process.StandardOutput.ReadLine();
			// The configured connection string holds a {port} placeholder, which is filled with
			// the chosen port.
			this.Master = ConfigurationManager.ConnectionStrings["SqlServerStandIn"].ConnectionString.Replace("{port}", port.ToString());
		}

		public string Master { get; private set; }

		public void Dispose()
		{
			this.process.Kill();
		}
	}

	public class SqlServerTests : IClassFixture<SqlServerStandIn>
	{
		readonly SqlServerStandIn server;
		readonly ConnectToMaster master = new ConnectToMaster();

		public SqlServerTests(SqlServerStandIn server)
		{
			this.server = server;
		}

		[Fact]
		public void ConnectToMasterListsAndAddsDatabases()
		{
			using (SqlConnection connection = new SqlConnection(this.server.Master))
			{
				Assert.Contains("master", this.master.ListDbs(connection));
				// AddDataBase turns the hyphen into an underscore and returns the stored name,
				// while a name containing a semicolon is rejected outright.
				Assert.Equal("shop_one", this.master.AddDataBase("shop-one", connection));
				Assert.Contains("shop_one", this.master.ListDbs(connection));
				Assert.Throws<ArgumentException>(() => this.master.AddDataBase("shop;drop", connection));
			}
		}

		[Fact]
		public void CreateDatabaseIfNeededPointsAtTheCatalog()
		{
			using (SqlConnection connection = new SqlConnection(this.server.Master))
			{
				// Returns a connection string pointing at the named catalog, and a second call for
				// an existing database returns the same string instead of failing.
				string created = this.master.CreateDatabaseIfNeeded(connection, "stock");
				Assert.Contains("Initial Catalog=stock", created);
				Assert.Equal(created, this.master.CreateDatabaseIfNeeded(connection, "stock"));
				// Unlike AddDataBase, this method refuses a hyphenated name with
				// InvalidOperationException rather than rewriting it.
				Assert.Throws<InvalidOperationException>(() => this.master.CreateDatabaseIfNeeded(connection, "my-stock"));
				using (SqlConnection stock = new SqlConnection(created))
				{
					stock.Open();
					Assert.Equal("stock", stock.Database);
				}
			}
		}

		/// <summary>
		/// Creates the database if needed over a short-lived master connection, then builds a
		/// DataFactory on the returned catalog string with the SqlClient provider name.
		/// </summary>
		DataFactory Database(string name)
		{
			using (SqlConnection connection = new SqlConnection(this.server.Master))
			{
				return new DataFactory(this.master.CreateDatabaseIfNeeded(connection, name), "System.Data.SqlClient");
			}
		}

		[Fact]
		public void GenericCommandRunsOnSqlServer()
		{
			DataFactory factory = this.Database("commands");
			using (GenericCommand cmd = new GenericCommand(factory))
			{
				cmd.ComposeSql("create table {$ns}_note (id integer primary key, body nvarchar(50), at datetime)");
				cmd.ExecuteNonQuery();
				cmd.ComposeSql("insert into {$ns}_note (id, body, at) values (@id, @body, @at)");
				// Parameters are declared once and keep their values across later ComposeSql
				// calls, which the select below relies on for @id and @body.
				cmd.AddParameter("@id", DbType.Int64);
				cmd.AddParameter("@body", DbType.String);
				cmd.AddParameter("@at", DbType.DateTime);
				cmd.Set("@id", 3L);
				cmd.Set("@body", "hello");
				cmd.Set("@at", new DateTime(2026, 1, 2, 3, 4, 5));
				Assert.Equal(1, cmd.ExecuteNonQuery());
				cmd.ComposeSql("select at from {$ns}_note where id = @id and body = @body");
				Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), cmd.ExecuteScalar());
			}
		}

		[Fact]
		public void PrintReachesTheSqlTraceSource()
		{
			using (GenericCommand cmd = new GenericCommand(this.Database("master")))
			{
				cmd.ComposeSql("PRINT 'greetings from the server'");
				// The first Take discards anything already recorded, so the second holds only this
				// command's output.
				RecordingListener.Take();
				cmd.ExecuteNonQuery();
				Assert.Contains("at line number 1 :greetings from the server", RecordingListener.Take());
			}
		}

		[Fact]
		public void TableControllerUsesServerIds()
		{
			DataFactory factory = this.Database("crud");
			using (ParameterlessCommand cmd = new ParameterlessCommand(factory))
			{
				// The autoincrement id column makes the server assign ids, so the customers below
				// are inserted without one.
				cmd.Execute("create table {$ns}_customer (id integer primary key autoincrement, user_name nvarchar(50), is_active bit, created_on datetime, color int, note nvarchar(50))");
			}

			using (CustomerController controller = new CustomerController(factory))
			{
				Customer first = controller.Insert(new Customer { UserName = "ann", IsActive = true, CreatedOn = new DateTime(2026, 5, 6), Color = Color.Green });
				Customer second = controller.Insert(new Customer { UserName = "bob", CreatedOn = new DateTime(2026, 5, 7) });
				// Insert returns the entity with the server-assigned id: 1 for the first row, 2
				// for the second.
				Assert.Equal(new long[] { 1, 2 }, new[] { first.Id, second.Id });
				Assert.Equal(Color.Green, first.Color);
				Assert.True(first.IsActive);

				first.Note = "vip";
				Assert.Equal("vip", controller.Update(first).Note);
				// SelectList(0, 0) returns every row, here both customers.
				Assert.Equal(2, controller.SelectList(0, 0).Count);
				controller.Delete(2);
				Assert.False(controller.Exists(2));
			}
		}
	}
}
