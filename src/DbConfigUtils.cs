/*
 * Reads Dataglot settings and connection strings from either the application config or collections
 * passed in, throwing InvalidOperationException when a required entry is absent. Optional settings
 * have fallbacks: no namespace gives dbsettings and no underscore flag gives false.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace Dataglot
{
	public class DbConfigUtils
	{
		readonly NameValueCollection appSettings;
		readonly ConnectionStringSettingsCollection connectionStrings;

		public DbConfigUtils()
		{
			appSettings = ConfigurationManager.AppSettings;
			connectionStrings = ConfigurationManager.ConnectionStrings;
		}

		public DbConfigUtils(NameValueCollection settings, ConnectionStringSettingsCollection connections)
		{
			appSettings = settings;
			connectionStrings = connections;
		}

		public string AppSettingIfExistsElseNull(string name)
		{
			// Returns null for a missing key, which DataFactory's brand property tests for.
			return appSettings[name];
		}

		public string ComposeNamespace(string sql)
		{
			return sql.Replace("{$ns}", this.Namespace());
		}

		public bool SplitParameterWordsWithUnderscore()
		{
			if (appSettings["Dataglot.SplitParameterWordsWithUnderscore"] == null)
				return false;

			// Convert.ToBoolean accepts true or false in any case with surrounding spaces; any
			// other text throws FormatException.
			return Convert.ToBoolean(appSettings["Dataglot.SplitParameterWordsWithUnderscore"]);
		}

		public string Namespace()
		{
			if (appSettings["Dataglot.Namespace"] == null)
				return "dbsettings";

			// Spaces and underscores are trimmed from both ends, so a value of app_ yields app.
			return appSettings["Dataglot.Namespace"].Trim(new char[] { ' ', '_' });
		}

		void ValidationAppSettings (string name)
		{
			if (appSettings[name] == null)
				throw new InvalidOperationException("Expected web.config or app.config to have a appSettings section with name of " + name + ", but didn't find it.");
		}

		void ValidationConnectionString (string name)
		{
			if (connectionStrings[name] == null)
				throw new InvalidOperationException("Expected web.config or app.config to have a connection string section with name of " + name + ", but didn't find it.");

		}

		public string AccessConnectionString()
		{
			ValidationConnectionString("accessConnection");
			return connectionStrings["accessConnection"].ConnectionString;
		}

		public string OleDbConnectionString()
		{
			ValidationConnectionString("OledbSql");
			return connectionStrings["OledbSql"].ConnectionString;
		}

		/// <summary>
		/// Two lookups: the app setting names a connection string entry, and that entry's string is
		/// returned.
		/// </summary>
		public string ConnectionString()
		{
			ValidationAppSettings("Dataglot.ConnectionStringName");
			string name = appSettings["Dataglot.ConnectionStringName"];
			ValidationConnectionString(name);

			return connectionStrings[name].ConnectionString;
		}

		public string Brand()
		{
			string brand = appSettings["Dataglot.Brand"];

			if (string.IsNullOrEmpty(brand))
				throw new InvalidOperationException("Dataglot.Brand is missing from AppSettings");

			// Returned lowercased, whereas DataFactory parses the same setting ignoring case.
			return brand.ToLower();
		}

	}
}
