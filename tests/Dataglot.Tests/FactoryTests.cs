/*
 * Tests the ways a DataFactory is built: from a connection string name, from a string and provider
 * name, from a brand or ODBC driver with a string, and through the six-argument and parameterless
 * forms. Each test checks CurrentDb, IsMsSql and the connection string the factory hands out.
 * QueryOne runs "select 41 + 1" through a ParameterlessCommand to show that a factory reaches a
 * live database. The other tests cover namespace substitution and the OLE DB parameter rewrite in
 * ComposeSql, and the conversion of native SQL Server connection strings to OLE DB form. They also
 * check DbConfigUtils reading settings from injected collections instead of the application
 * config.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.Common;
using Xunit;

namespace Dataglot.Tests
{
	public class FactoryTests
	{
		/// <summary>
		/// A native SQL Server string with server, catalog, user and password; the tests only
		/// create connections from it and never open them.
		/// </summary>
		const string Native = "Data Source=.\\SQLEXPRESS;Initial Catalog=shop;User ID=sa;Password=x";
		/// <summary>
		/// An ODBC connection string from the test configuration, used for the ODBC and OLE DB
		/// brand tests.
		/// </summary>
		static readonly string odbc = ConfigurationManager.ConnectionStrings["OdbcMariaDb"].ConnectionString;

		static object QueryOne(DataFactory factory)
		{
			using (ParameterlessCommand cmd = new ParameterlessCommand(factory))
			using (DbDataReader reader = cmd.ExecuteReader("select 41 + 1"))
			{
				Assert.True(reader.Read());
				// Convert.ToInt32 lets the result equal the int 42 whatever integer type the
				// provider returns.
				return Convert.ToInt32(reader.GetValue(0));
			}
		}

		[Fact]
		public void ConnectionStringNameGivesAFactory()
		{
			DataFactory factory = new DataFactory("LocalMySqlServer");
			Assert.Equal(DbBrand.MySql, factory.CurrentDb);
			Assert.False(factory.IsMsSql);
			Assert.Equal(42, QueryOne(factory));
			Assert.NotNull(factory.Command());
			Assert.Equal("select 1", factory.Command("select 1").CommandText);
			// An unknown connection string name throws at construction, not at first use.
			Assert.Throws<InvalidOperationException>(() => new DataFactory("NoSuchName"));
		}

		[Fact]
		public void ConnectionStringAndProviderGiveAFactory()
		{
			DataFactory factory = new DataFactory(Native, "System.Data.SqlClient");
			// SqlClient with no brand given is taken as MsSql2000.
			Assert.Equal(DbBrand.MsSql2000, factory.CurrentDb);
			Assert.True(factory.IsMsSql);
			Assert.Equal(Native, factory.Connection().ConnectionString);

			// The exception message names the provider that could not be used.
			InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new DataFactory("Server=x", "MySql.Data.MySqlClient"));
			Assert.Contains("MySql.Data.MySqlClient", e.Message);
			Assert.Throws<InvalidOperationException>(() => new DataFactory(Native, "No.Such.Provider"));
		}

		[Fact]
		public void BrandAndOdbcFactoriesRunOnMariaDbThroughOdbc()
		{
			Assert.Equal(42, QueryOne(new DataFactory(OdbcDriver.None, odbc)));
			DataFactory byBrand = new DataFactory(DbBrand.Odbc, odbc);
			Assert.Equal(DbBrand.Odbc, byBrand.CurrentDb);
			Assert.Equal(42, QueryOne(byBrand));
		}

		[Fact]
		public void SixArgumentAndDefaultFactories()
		{
			// Although MsSql2005 is passed, the test expects MsSql2000. The connection string used
			// is the last argument, not the null second one.
			DataFactory factory = new DataFactory(null, "System.Data.SqlClient", DbBrand.MsSql2005, null, OdbcDriver.SqlServer, Native);
			Assert.Equal(DbBrand.MsSql2000, factory.CurrentDb);
			Assert.Equal(Native, factory.Connection().ConnectionString);
			// The parameter keeps its name exactly as given, @ included.
			Assert.Equal("@id", factory.Parameter("@id", System.Data.DbType.Int64).ParameterName);

			// The SQL Express string reaches SqlClient, whose Mono build can't expand |DataDirectory|.
			DataFactory sqlExpress = new DataFactory();
			Assert.True(sqlExpress.IsMsSql);
			// The failure comes when Connection() is called, not when the factory is constructed.
			Assert.Contains("attachdbfilename", Assert.Throws<ArgumentException>(() => sqlExpress.Connection()).Message);
		}

		[Fact]
		public void ComposeSqlReplacesNamespaceAndPositionsOleDbParameters()
		{
			// The namespace dg comes from configuration, and @id is left as it is for this
			// provider.
			Assert.Equal("select * from dg_t where id = @id", MariaDb.Factory().ComposeSql("select * from {$ns}_t where id = @id"));
			Assert.Equal("dg_t", new DbConfigUtils().ComposeNamespace("{$ns}_t"));
			using (GenericCommand cmd = new GenericCommand(MariaDb.Factory()))
			{
				Assert.Equal("dg_t", cmd.Compose("{$ns}_t"));
			}

			// With brand OleDb, each @name parameter becomes a positional ? in the order it
			// appears.
			DataFactory oleDb = new DataFactory(null, "System.Data.Odbc", DbBrand.OleDb, odbc, OdbcDriver.None, null);
			Assert.Equal("select * from dg_t where id = ? and name = ?", oleDb.ComposeSql("select * from {$ns}_t where id = @id and name = @name"));
			// SQL with no parameters comes back unchanged, double space included.
			Assert.Equal("select  1", oleDb.ComposeSql("select  1"));
		}

		[Fact]
		public void ConvertNativeSqlToOleDbHandlesBothForms()
		{
			// A string with AttachDBFilename is returned as given, except that its first key comes
			// back lowercased as "data source".
			Assert.Equal("data source=.\\SQLEXPRESS;Integrated Security=SSPI;AttachDBFilename=|DataDirectory|\\shop.mdf;User Instance=true",
				DataFactory.ConvertNativeSqlToOleDb("Data Source=.\\SQLEXPRESS;Integrated Security=SSPI;AttachDBFilename=|DataDirectory|\\shop.mdf;User Instance=true"));
			// Data Source and Initial Catalog become Server and Database, with Provider SQLNCLI
			// and Integrated Security added; User ID and Password are dropped.
			Assert.Equal("Provider=SQLNCLI;Server=.\\SQLEXPRESS;Database=shop;Integrated Security=SSPI;", DataFactory.ConvertNativeSqlToOleDb(Native));
			// A string with neither Initial Catalog nor AttachDBFilename makes the conversion
			// throw KeyNotFoundException.
			Assert.Throws<KeyNotFoundException>(() => DataFactory.ConvertNativeSqlToOleDb("Data Source=.\\SQLEXPRESS"));
		}

		[Fact]
		public void DbConfigUtilsReadsInjectedCollections()
		{
			NameValueCollection settings = new NameValueCollection();
			ConnectionStringSettingsCollection connections = new ConnectionStringSettingsCollection();
			DbConfigUtils config = new DbConfigUtils(settings, connections);
			// Empty collections give the defaults: namespace dbsettings and no underscore
			// splitting. Brand and the connection string lookups throw, and their messages name
			// the missing setting or connection string.
			Assert.Equal("dbsettings", config.Namespace());
			Assert.False(config.SplitParameterWordsWithUnderscore());
			Assert.Throws<InvalidOperationException>(() => config.Brand());
			Assert.Contains("Dataglot.ConnectionStringName", Assert.Throws<InvalidOperationException>(() => config.ConnectionString()).Message);
			Assert.Contains("accessConnection", Assert.Throws<InvalidOperationException>(() => config.AccessConnectionString()).Message);
			Assert.Null(config.AppSettingIfExistsElseNull("Dataglot.Brand"));

			settings["Dataglot.Namespace"] = " _shop_ ";
			settings["Dataglot.Brand"] = "MySql";
			settings["Dataglot.SplitParameterWordsWithUnderscore"] = "True";
			settings["Dataglot.ConnectionStringName"] = "main";
			connections.Add(new ConnectionStringSettings("main", "Server=a"));
			connections.Add(new ConnectionStringSettings("accessConnection", "Data Source=b.mdb"));
			connections.Add(new ConnectionStringSettings("OledbSql", "Provider=SQLNCLI"));
			// The namespace is trimmed of spaces and underscores, so " _shop_ " gives "shop", and
			// the brand comes back lowercased.
			Assert.Equal("shop", config.Namespace());
			Assert.Equal("mysql", config.Brand());
			Assert.True(config.SplitParameterWordsWithUnderscore());
			Assert.Equal("Server=a", config.ConnectionString());
			Assert.Equal("Data Source=b.mdb", config.AccessConnectionString());
			// OleDbConnectionString reads the connection string named OledbSql.
			Assert.Equal("Provider=SQLNCLI", config.OleDbConnectionString());
		}
	}
}
