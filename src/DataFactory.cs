/*
 * Hands out ADO.NET connections, commands and parameters for one database provider, chosen at
 * construction from a default SQL Server Express user-instance setup, a named config connection
 * string, an explicit string and provider name, an ODBC driver, a brand, or a full set of values.
 * Each constructor fills some of the native, OLE DB and ODBC connection strings, converting a
 * native SQL Server string to OLE DB where it can, and maps between provider invariant names and
 * DbBrand values. The brand property rereads the Dataglot.Brand app setting on every read, so a
 * configured brand overrides whatever a constructor chose. ComposeSql substitutes the configured
 * namespace into SQL text and, for the OleDb brand, turns named parameters into positional ones.
 */
using System;
using System.Data.Common;
using System.Data;

using System.Configuration;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;

using Dataglot.Utils;

namespace Dataglot
{
	public class DataFactory
	{
		/// <summary>
		/// Resolved by each constructor; Connection, Command and Parameter all create their objects
		/// through it.
		/// </summary>
		DbProviderFactory provider;

		DbBrand brandBackingVariable;

		OdbcDriver targetOdbc;
		string oleDbConnectionString;
		string odbcConnectionString;
		string nativeConnectionString;
		string oleDbProvider;

		/// <summary>
		/// Every read builds a fresh DbConfigUtils over ConfigurationManager and the setting wins:
		/// with Dataglot.Brand set to mysql, parsed ignoring case, reads return MySql even after a
		/// constructor assigned MsSql2000, and an unknown value makes Enum.Parse throw on every
		/// read. The backing field is used only when the setting is absent.
		/// </summary>
		DbBrand brand
		{
			get
			{
				//  verbose, did we set the brand in the config file?
				DbConfigUtils cfg = new DbConfigUtils();

				if (cfg.AppSettingIfExistsElseNull("Dataglot.Brand") != null)
				{
					TraceApp.Verbose(() => "Found brand in config file, using :" + cfg.AppSettingIfExistsElseNull("Dataglot.Brand"));
					return (DbBrand)Enum.Parse(typeof(DbBrand), cfg.AppSettingIfExistsElseNull("Dataglot.Brand"), true);
				}


				return brandBackingVariable;
			}
			set
			{
				brandBackingVariable = value;

			}
		}

		//   too confusing if the abstract data point wasn't something that was adjacent to real ADO data.  That's what the extension methods are for.
		public NameValueCollection AppSettings = ConfigurationManager.AppSettings;
		/// <summary>
		/// Read from ConfigurationManager at construction; ComposeSql builds its DbConfigUtils from
		/// these two fields, so replacing them before the first ComposeSql call changes what it
		/// reads.
		/// </summary>
		public ConnectionStringSettingsCollection ConnectionStrings = ConfigurationManager.ConnectionStrings;

		public DataFactory()
		{
			TraceApp.Verbose(() => "Default constructor, assuming SQLEXPRESS and the aspnetdb in a user instance");
			nativeConnectionString = @"data source=.\SQLEXPRESS;Integrated Security=SSPI;AttachDBFilename=|DataDirectory|\aspnetdb.mdf;User Instance=true";

			//  ODBC not equal to this.
			//    ADO.net odbc provider:  "System.Data.Odbc"
			//   Microsoft OleDB provider: "System.Data.OleDb"
			//  Microsoft SQL 2000-2008 and compact 3.5, in .NET:  "System.Data.SqlClient"
			//     Compact 3.5 also ships with a SqlCe native driver now as a separate install item.

			provider = DbProviderFactories.GetFactory("System.Data.SqlClient");
			brand = DbBrand.MsSql2000;
		}

		/// <summary>
		/// Calls to this method are omitted in builds where DEBUG is not defined.
		/// </summary>
		[Conditional("DEBUG")]
		public void ValidateInitialState()
		{
			if (oleDbConnectionString == null)
				TraceApp.Verbose("No oledbConnection string. Hope we didn't need one.");
			if (odbcConnectionString == null)
				TraceApp.Verbose("No ODBC string. Hope we didn't need one.");
			if (nativeConnectionString == null)
				TraceApp.Verbose("No native string. Hope we didn't need one.");

			// oleDbProvider is set only by the (string, string) constructor, so an OLE DB string
			// from any other constructor needs that one.
			if (string.IsNullOrEmpty(oleDbProvider) && !string.IsNullOrEmpty(oleDbConnectionString))
			{
				throw new InvalidOperationException("If we have an oledb connection string, we need a provider name");
			}

			if (string.IsNullOrEmpty(oleDbConnectionString)
				&& string.IsNullOrEmpty(odbcConnectionString)
				&& string.IsNullOrEmpty(nativeConnectionString)
				)
			{
				throw new InvalidOperationException("No connection string available, not oledb, odbc, nor native");
			}

		}

		/// <summary>
		/// Uses the named entry from the config connectionStrings section as both the OLE DB and
		/// the native string, taking provider and brand from its providerName.
		/// </summary>
		public DataFactory(string oleDbConnectionStringName)
		{
			TraceApp.Verbose(() => "Oledb constructor, will extract provider from conn string tag");

			if (string.IsNullOrEmpty(oleDbConnectionStringName))
			{
				throw new ArgumentException("Missing param, need an oleDbConnectionString name", oleDbConnectionStringName);
			}
			else
			{
				ValidateConnectionString(oleDbConnectionStringName);

				ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[oleDbConnectionStringName];

				oleDbConnectionString = settings.ConnectionString;
				nativeConnectionString = settings.ConnectionString;

				String extractedProviderName;

				// An entry named LocalMySqlServer without a providerName defaults to the MySQL
				// client.
				if (oleDbConnectionStringName == "LocalMySqlServer" && string.IsNullOrEmpty(settings.ProviderName))
				{
					extractedProviderName = "MySql.Data.MySqlClient";
					brand = DbBrand.MySql;
				}
				else
				{
					extractedProviderName = settings.ProviderName;
				}


				if (string.IsNullOrEmpty(extractedProviderName))
					throw new InvalidOperationException("Expected a provider name in <connectionStrings/> in app.config or web.config for con string " + oleDbConnectionStringName);

				provider = DbProviderFactories.GetFactory(extractedProviderName);
				// For System.Data.OleDb or System.Data.Odbc the brand is left as it was; any other
				// unlisted provider throws after the factory has already been resolved.
				ConvertProvidertoBrand(extractedProviderName);
			}
		}

		void ValidateConnectionString(string name)
		{
			if (ConfigurationManager.ConnectionStrings[name] == null)
				throw new InvalidOperationException("Expected connection string name of " + name + " but didn't find it");
		}

		/// <summary>
		/// Treats the string as OLE DB when it contains provider= in any case, otherwise as a
		/// native string.
		/// </summary>
		public DataFactory(string clientConnectionString, string providerName)
		{
			TraceApp.Verbose(() => "Not-necessarily oledb, entire string provided and a provider : " + providerName);

			oleDbProvider = providerName;

			// Runs before the check below so that brand is known when deciding whether a native
			// string can be converted.
			ConvertProvidertoBrand(providerName);

			//   assume for now we modified a native string, already contains Provider=
			//   we also handle the adap case here, since we just do a similar conversion, plus we are one of the few ways to get an IBM one in.
			if (!clientConnectionString.ToLower().Contains("provider="))
			{
				nativeConnectionString = clientConnectionString;

				// Only SQL Server brands convert a native string: providerName
				// System.Data.SqlClient gives MsSql2000 and passes, while System.Data.OracleClient
				// reaches the throw, unless Dataglot.Brand says otherwise.
				if (brand == DbBrand.MsSql2000 || brand == DbBrand.MsSql2005)
				{
					oleDbConnectionString = ConvertNativeSqlToOleDb(nativeConnectionString);
				}
				else
				{
					throw new InvalidOperationException("Don't know how to convert a seemingly native " + providerName + " connection string to Oledb");
				}
			}
			else
			{
				// Both fields hold the same string, and Connection() uses the native one.
				oleDbConnectionString = clientConnectionString;
				nativeConnectionString = clientConnectionString;
			}

			provider = DbProviderFactories.GetFactory(providerName);
			TraceApp.Verbose(() => "I think we have a provider of : " + oleDbProvider);
			TraceApp.Verbose(() => "I think we have a brand of : " + CurrentDb);
		}



		/// <summary>
		/// Sets only the ODBC string, so Connection() falls through to it.
		/// </summary>
		public DataFactory(OdbcDriver targetDriver, string connectionString)
		{
			TraceApp.Verbose(() => "Creating an ODBC factory : " + targetDriver);

			this.targetOdbc = targetDriver;
			brand = DbBrand.Odbc;
			this.odbcConnectionString = connectionString;
			provider = DbProviderFactories.GetFactory("System.Data.Odbc");
		}

		public DataFactory(DbBrand targetBrand, string nativeConnString)
		{
			TraceApp.Verbose(() => "Creating an factory by brand for : " + targetBrand);

			this.nativeConnectionString = nativeConnString;

			// SQL Server strings get an OLE DB form; other brands reuse the native string
			// unchanged.
			if (targetBrand == DbBrand.MsSql2005 || targetBrand == DbBrand.MsSql2000)
			{
				oleDbConnectionString = ConvertNativeSqlToOleDb(nativeConnString);
			}
			else
			{
				oleDbConnectionString = nativeConnString;
			}

			this.brand = targetBrand;
			// Brands without a case in ConvertBrandToProvider, such as SqlCompact35, MySql and
			// SQLite, throw here.
			provider = System.Data.Common.DbProviderFactories.GetFactory(ConvertBrandToProvider(this.brand));
		}

		/// <summary>
		/// Takes every value at once; the OLE DB string is derived only when it is null and a
		/// native string exists for a SQL Server brand.
		/// </summary>
		public DataFactory(string oleDbString, string providerName, DbBrand targetBrand, string odbcString, OdbcDriver target, string nativeString)
		{
			TraceApp.Verbose(() => "Creating an factory where everything is specified");

			this.targetOdbc = target;
			this.oleDbConnectionString = oleDbString;
			this.odbcConnectionString = odbcString;
			this.nativeConnectionString = nativeString;
			this.brand = targetBrand;
			provider = System.Data.Common.DbProviderFactories.GetFactory(providerName);

			if (!string.IsNullOrEmpty(nativeString) && oleDbConnectionString == null)
			{
				if (brand == DbBrand.MsSql2000 || brand == DbBrand.MsSql2005)
				{
					oleDbConnectionString = ConvertNativeSqlToOleDb(nativeString);
				}
			}

			// Runs last, so a recognized providerName overrides targetBrand: System.Data.SqlClient
			// with MsSql2005 ends as MsSql2000, while OleDb and Odbc providers keep targetBrand.
			this.ConvertProvidertoBrand(providerName);
		}

		/// <summary>
		/// Sets brand from a provider invariant name; OleDb and Odbc leave it untouched.
		/// </summary>
		void ConvertProvidertoBrand(string providerName)
		{
			switch (providerName)
			{
				case "System.Data.SqlServerCe.3.5":
					brand = DbBrand.SqlCompact35;
					break;
				case "System.Data.SqlServerCe.4.0":
					brand = DbBrand.SqlCompact4;
					break;
				case "System.Data.OracleClient":
					brand = DbBrand.MsOracle;
					break;
				case "System.Data.SqlClient":
					brand = DbBrand.MsSql2000;
					break;
				case "MySql.Data.MySqlClient":
					brand = DbBrand.MySql;
					break;
				case "System.Data.SQLite":
					brand = DbBrand.SQLite;
					break;
				case "System.Data.OleDb"://  fall through
				case "System.Data.Odbc"://  fall through
					break;
				default:
					throw new InvalidOperationException("Can't use this API, unrecognized provider: " + providerName);
			}
		}

		/// <summary>
		/// Reverse mapping used by the brand constructor; both SQL Server brands share SqlClient,
		/// and OleDb and MsAccess share OleDb.
		/// </summary>
		string ConvertBrandToProvider(DbBrand targetBrand)
		{
			switch (targetBrand)
			{
				case DbBrand.OleDb://  fall through.
				case DbBrand.MsAccess:
					return "System.Data.OleDb";
				case DbBrand.Odbc:
					return "System.Data.Odbc";
				case DbBrand.SqlCompact4:
					return "System.Data.SqlServerCe.4.0";
				case DbBrand.MsOracle:
					return "System.Data.OracleClient";
				case DbBrand.MsSql2000://  cause also fall through.
				case DbBrand.MsSql2005:
					return "System.Data.SqlClient";
				default:
					throw new InvalidOperationException("Can't use this API, unrecognized provider");
			}
		}

		#region adonet abstraction

		/// <summary>
		/// Replaces every {$ns} with the configured namespace, e.g. SELECT * FROM {$ns}_users
		/// becomes SELECT * FROM dbsettings_users when Dataglot.Namespace is unset.
		/// </summary>
		public string ComposeSql(string sql)
		{
			// Built once from the AppSettings and ConnectionStrings fields and cached in config.
			if (config == null)
			{
				config = new DbConfigUtils(AppSettings, ConnectionStrings);
			}

			sql = sql.Replace("{$ns}", config.Namespace());

			if (sql.Contains("{$ns}"))
			{
				throw new InvalidOperationException("Please add to appSettings in the App.Config or web.config file the following: <add key=\"Dataglot.Namespace\" value=\"yourPrefix\"/>");
			}

			// Only the OleDb brand gets positional parameters; every other brand, Odbc included,
			// returns the text after namespace substitution.
			if (brand == DbBrand.OleDb)
			{
				if (sql.Contains("@"))
				{
					TraceApp.Verbose(() => "Found named parameters (contains @), changing to positional");
					// Splitting on spaces and rejoining with single spaces replaces each token
					// that starts with @ as a whole: WHERE id = @id AND name = @name becomes WHERE
					// id = ? AND name = ?; runs of spaces collapse to one, and newlines stay
					// inside tokens.
					string[] parts = sql.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < parts.Length; i++)
					{
						if (parts[i].StartsWith("@"))
							parts[i] = "?";

					}

					return string.Join(" ", parts);
				}
				else
				{
					TraceApp.Verbose(() => "Didn't find any named parameters");
					return sql;
				}
			}

			TraceApp.Verbose(() => "Treating SQL as native, not changing named to positional parameters");
			return sql;
		}

		public DbBrand CurrentDb
		{
			get { return brand; }
		}

		/// <summary>
		/// True for either SQL Server brand, or when the provider name given to the (string,
		/// string) constructor contains sqlclient in any case.
		/// </summary>
		public bool IsMsSql
		{
			get
			{
				if (CurrentDb == DbBrand.MsSql2000 || CurrentDb == DbBrand.MsSql2005)
				{
					return true;
				}

				if (oleDbProvider == null)
				{
					return false;
				}

				if (oleDbProvider.ToLower().Contains("sqlclient"))
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Returns a new, unopened connection for the caller to open and dispose.
		/// </summary>
		public DbConnection Connection()
		{

			DbConnection con = provider.CreateConnection();
			if (con == null)
				throw new InvalidOperationException("Failed to get a connection from the provider");

			// The native string is used; without one the OLE DB string, and without both the ODBC string.
			if (string.IsNullOrEmpty(nativeConnectionString))
			{
				con.ConnectionString = oleDbConnectionString ?? odbcConnectionString;
			}
			else
			{
				con.ConnectionString = nativeConnectionString;
			}

			return con;
		}

		public DbCommand Command()
		{
			return provider.CreateCommand();
		}

		public DbCommand Command(string text)
		{
			DbCommand command = provider.CreateCommand();
			if (command == null)
			{
				throw new InvalidOperationException("provider.CreateCommand() returned null. Does the current provider support ADO commands?");
			}
			command.CommandText = text;

			return command;
		}

		/// <summary>
		/// Returns a parameter with no value, not yet attached to any command; the caller sets
		/// Value and adds it.
		/// </summary>
		public DbParameter Parameter(string name, DbType type)
		{
			DbParameter parameter = provider.CreateParameter();
			if (parameter == null)
			{
				throw new InvalidOperationException("provider.CreateParameter() returned null. Does the current provider support ADO parameters?");
			}
			parameter.ParameterName = name;
			parameter.DbType = type;

			return parameter;
		}

		#endregion

		#region provider independent sql
		/// <summary>
		/// Rebuilds a native SQL Server string as OLE DB; each ;-separated part must be key=value
		/// with a key that appears once, since Add throws on a repeated key and a part without =
		/// fails at index 1.
		/// </summary>
		public static string ConvertNativeSqlToOleDb(string native)
		{
			//   assumed form:  Data Source=.\SQLEXPRESS;Integrated Security=SSPI;AttachDBFilename=|DataDirectory|aspnetdb.mdf;User Instance=true
			//   value pairs, semi-colon delimited.
			string[] parts = native.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

			Dictionary<string, string> values = new Dictionary<string, string>(4);
			foreach (string part in parts)
			{
				string[] keyAndValue = part.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
				// Keys are lowercased but not trimmed, so the lookups below need data source and
				// initial catalog with single inner spaces and no padding; a value containing =
				// keeps only its text before that =.
				values.Add(keyAndValue[0].ToLower(), keyAndValue[1]);
			}

			// A string mentioning user instance anywhere keeps its data source and
			// attachdbfilename and gets no Provider= keyword; any other needs an initial catalog,
			// e.g. Data Source=.\SQLEXPRESS;Initial Catalog=master;Integrated Security=SSPI;
			// becomes Provider=SQLNCLI;Server=.\SQLEXPRESS;Database=master;Integrated
			// Security=SSPI; and a missing key throws KeyNotFoundException.
			string oledb = "";

			//   must be using mdf rather than pre-existing database.
			if (native.ToLower().Contains("user instance"))
			{
				//   see http://www.connectionstrings.com/?carrier=sqlserver as example
				oledb = string.Format("data source={0};Integrated Security=SSPI;AttachDBFilename={1};User Instance=true", values["data source"], values["attachdbfilename"]);
			}
			else
			{
				//  "Data Source=.\SQLEXPRESS;Initial Catalog=master;Integrated Security=SSPI;"
				oledb = string.Format("Provider=SQLNCLI;Server={0};Database={1};Integrated Security=SSPI;" ,
					values["data source"], values["initial catalog"]
				);
			}

			return oledb;
		}
		#endregion

		/// <summary>
		/// Null until the first ComposeSql call creates it.
		/// </summary>
		DbConfigUtils config;
	}
}
