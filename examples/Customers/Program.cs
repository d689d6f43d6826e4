/*
 * Shows a Customer entity stored through a TableController over the table {$ns}_customer. Main
 * drops and recreates the table with a batch, then inserts, selects, updates and deletes rows. All
 * of that goes through one CustomerTable that is bound to an open connection and a
 * TransactionManager's transaction, which is committed after the controller is disposed. A second
 * CustomerTable, given no connection or transaction, then lists the rows. Begin must run before
 * the controller reads transaction.Transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Dataglot;
using Dataglot.CrossDb;

namespace Customers
{
	/// <summary>
	/// ValidateRequirements refuses a null or empty FullName with InvalidOperationException, while
	/// City may be null, which ToString shows as "no city".
	/// </summary>
	public class Customer : ISupportId
	{
		public long Id { get; set; }
		public string FullName { get; set; }
		public DateTime JoinedOn { get; set; }
		public string City { get; set; }

		public void ValidateRequirements()
		{
			if (string.IsNullOrEmpty(this.FullName))
				throw new InvalidOperationException("A customer needs a name");
		}

		public override string ToString()
		{
			// JoinedOn is written as year-month-day only, so its time of day is left out of the
			// text.
			return this.Id + " " + this.FullName + " (" + (this.City ?? "no city") + ") joined " + this.JoinedOn.ToString("yyyy-MM-dd");
		}
	}

	public class CustomerTable : TableController<Customer>
	{
		public CustomerTable(DataFactory factory, DbConnection connection, DbTransaction transaction)
			: base(factory, connection, transaction)
		{
			// ComposeSql puts the configured namespace in place of {$ns}, so this name matches the
			// table the batch in Main creates.
			this.tableName = factory.ComposeSql("{$ns}_customer");
			// Keys are the database column names with their DbTypes, and they must match the
			// columns of the create statement in Main.
			this.columns = new Dictionary<string, DbType> {
				{ "id", DbType.Int64 }, { "full_name", DbType.String }, { "joined_on", DbType.DateTime }, { "city", DbType.String } };
		}

		/// <summary>
		/// Each override only forwards to the matching Process method of the base class.
		/// </summary>
		public override Customer Select(long id) { return this.ProcessSelect(id); }
		public override bool Exists(long id) { return this.ProcessExists(id); }
		public override List<Customer> SelectList(int from, int to) { return this.ProcessSelectList(from, to); }
		public override Customer Insert(Customer setting) { return this.ProcessInsert(setting); }
		public override Customer Update(Customer setting) { return this.ProcessUpdate(setting); }
		public override void Delete(long id) { this.ProcessDelete(id); }
	}

	class Program
	{
		static void Main()
		{
			// The argument names a connection string in the application configuration.
			DataFactory factory = new DataFactory("LocalMySqlServer");
			// The two statements are split at the semicolon and line break. Dropping first lets
			// the example run again on a database that already has the table.
			new GenericBatch(factory).ExecuteBatch("drop table if exists {$ns}_customer;\r\n"
				+ "create table {$ns}_customer (id bigint primary key, full_name varchar(80), joined_on datetime, city varchar(80))");

			DbConnection connection = factory.Connection();
			using (TransactionManager transaction = new TransactionManager(connection))
			{
				transaction.Begin();
				// The controller uses the caller's connection and transaction, so its changes
				// become durable only when Commit runs below.
				using (CustomerTable customers = new CustomerTable(factory, connection, transaction.Transaction))
				{
					Console.WriteLine("Inserted: " + customers.Insert(new Customer { Id = 1, FullName = "Ada Lovelace", JoinedOn = new DateTime(2026, 1, 5), City = "London" }));
					// No City is set, so the row stores null and prints as "no city".
					Console.WriteLine("Inserted: " + customers.Insert(new Customer { Id = 2, FullName = "Alan Turing", JoinedOn = new DateTime(2026, 2, 9) }));
					Customer alan = customers.Select(2);
					alan.City = "Manchester";
					Console.WriteLine("Updated: " + customers.Update(alan));
					customers.Delete(1);
					// This reads false because the delete ran earlier in the same transaction.
					Console.WriteLine("Deleted 1, exists: " + customers.Exists(1));
				}
				transaction.Commit();
			}

			// This runs after the commit, so what it lists reflects the committed update and
			// delete.
			using (CustomerTable customers = new CustomerTable(factory, null, null))
			{
				foreach (Customer customer in customers.SelectList(0, 0))
					Console.WriteLine("Listed: " + customer);
			}
		}
	}
}
