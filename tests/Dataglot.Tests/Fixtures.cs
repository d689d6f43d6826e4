/*
 * Shared fixtures for the Dataglot tests. They provide a trace listener that gathers written text,
 * a Customer entity with its TableController, and MariaDb helpers that build a factory from
 * LocalMySqlServer and rebuild the customer table. Parallel test runs are turned off for the
 * assembly because the test classes share one database table and the static RecordingListener
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dataglot.Tests
{
	/// <summary>
	/// Keeps what the trace sources Dataglot.App and Dataglot.Sql write (set in App.config).
	/// </summary>
	public class RecordingListener : TraceListener
	{
		/// <summary>
		/// The buffer is static, so any listener instance created from configuration and the static
		/// Take share one buffer. The lock guards it against writes from other threads.
		/// </summary>
		static readonly StringBuilder text = new StringBuilder();

		public override void Write(string message) { lock (text) { text.Append(message); } }

		public override void WriteLine(string message) { lock (text) { text.AppendLine(message); } }

		public static string Take()
		{
			// Reading and clearing happen under one lock, so no write lands between them. Tests
			// call Take once first to throw away earlier output.
			lock (text) { string all = text.ToString(); text.Clear(); return all; }
		}
	}

	public enum Color { Red, Green, Blue }

	/// <summary>
	/// A caller's entity: UserName maps to user_name with Dataglot.SplitParameterWordsWithUnderscore on.
	/// </summary>
	public class Customer : ISupportId
	{
		public long Id { get; set; }
		public string UserName { get; set; }
		public bool IsActive { get; set; }
		public DateTime CreatedOn { get; set; }
		/// <summary>
		/// The enum is stored in the color column, which CustomerController declares as Int32.
		/// </summary>
		public Color Color { get; set; }
		public string Note { get; set; }

		public void ValidateRequirements()
		{
			if (string.IsNullOrEmpty(this.UserName))
				throw new InvalidOperationException("UserName is required");
		}
	}

	public class CustomerController : TableController<Customer>
	{
		public CustomerController(DataFactory factory, DbConnection connection = null, DbTransaction transaction = null)
			: base(factory, connection, transaction)
		{
			this.tableName = factory.ComposeSql("{$ns}_customer");
			// The keys must match the columns that CreateCustomerTable creates.
			this.columns = new Dictionary<string, DbType> {
				{ "id", DbType.Int64 }, { "user_name", DbType.String }, { "is_active", DbType.Boolean },
				{ "created_on", DbType.DateTime }, { "color", DbType.Int32 }, { "note", DbType.String } };
		}

		public override Customer Select(long id) { return this.ProcessSelect(id); }
		public override bool Exists(long id) { return this.ProcessExists(id); }
		public override List<Customer> SelectList(int from, int to) { return this.ProcessSelectList(from, to); }
		public override Customer Insert(Customer setting) { return this.ProcessInsert(setting); }
		public override Customer Update(Customer setting) { return this.ProcessUpdate(setting); }
		public override void Delete(long id) { this.ProcessDelete(id); }
	}

	public static class MariaDb
	{
		public static DataFactory Factory() { return new DataFactory("LocalMySqlServer"); }

		/// <summary>
		/// Drops and creates {$ns}_customer, with the id given by the caller or by the server.
		/// </summary>
		public static void CreateCustomerTable(DataFactory factory, string idColumn = "id bigint primary key")
		{
			using (ParameterlessCommand cmd = new ParameterlessCommand(factory))
			{
				// Dropping first means each caller starts from an empty table even if an earlier
				// run left one.
				cmd.Execute("drop table if exists {$ns}_customer");
				cmd.Execute("create table {$ns}_customer (" + idColumn + ", user_name varchar(50), is_active bool, created_on datetime, color int, note varchar(50))");
			}
		}
	}
}
