/*
 * Tests Dataglot's command and connection classes against the database behind LocalMySqlServer.
 * Before each test the constructor drops and recreates the customer table, because xUnit builds a
 * new class instance per test. CustomerCounter shows the ConnectionConsumer call order: open the
 * connection, begin a transaction, run a command on con and Transaction, then CommitIfRequired.
 * The tests cover parameterized and raw SQL, batches, commit and rollback through
 * TransactionManager, and a consumer joining a caller's transaction only when handed an open
 * connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using Dataglot.CrossDb;
using Xunit;

namespace Dataglot.Tests
{
	/// <summary>
	/// A caller's ConnectionConsumer: counts the customers in its own or a shared transaction.
	/// </summary>
	class CustomerCounter : ConnectionConsumer
	{
		public CustomerCounter(DataFactory factory) : base(factory) { }

		public CustomerCounter(DataFactory factory, DbConnection connection, TransactionManager manager) : base(factory, connection, manager) { }

		/// <summary>
		/// Built with a caller's connection and manager, this count runs in the caller's
		/// transaction and so sees its uncommitted rows.
		/// </summary>
		public long Count()
		{
			this.OpenConnection();
			this.BeginTransaction();
			using (GenericCommand cmd = new GenericCommand(this.factory, this.con, this.Transaction))
			{
				cmd.ComposeSql("select count(*) from {$ns}_customer");
				long count = Convert.ToInt64(cmd.ExecuteScalar());
				// In the shared case the caller's work must stay uncommitted: the test below finds
				// the insert gone after the manager is disposed without Commit.
				this.CommitIfRequired();
				return count;
			}
		}
	}

	public class CommandTests
	{
		readonly DataFactory factory = MariaDb.Factory();

		/// <summary>
		/// A new instance is made for each test, so every test starts with an empty table.
		/// </summary>
		public CommandTests()
		{
			MariaDb.CreateCustomerTable(this.factory);
		}

		long Count()
		{
			using (CustomerCounter counter = new CustomerCounter(this.factory))
			{
				return counter.Count();
			}
		}

		void Insert(DbConnection connection, DbTransaction transaction, long id)
		{
			using (GenericCommand cmd = new GenericCommand(this.factory, connection, transaction))
			{
				// The caller's connection and transaction are passed through, so this row commits
				// or rolls back with them.
				cmd.ComposeSql("insert into {$ns}_customer (id, user_name) values (@id, 'x')");
				cmd.AddParameter("id", DbType.Int64);
				cmd.Set("id", id);
				cmd.ExecuteNonQuery();
			}
		}

		[Fact]
		public void GenericCommandRunsParameterizedSql()
		{
			using (GenericCommand cmd = new GenericCommand(this.factory))
			{
				Assert.False(cmd.IsInitialized());
				cmd.ComposeSql("insert into {$ns}_customer (id, user_name) values (@id, @user_name)");
				Assert.True(cmd.IsInitialized());
				cmd.AddParameter("id", DbType.Int64);
				cmd.AddParameter("user_name", DbType.String);
				cmd.Set("id", 7L);
				cmd.Set("user_name", "ann");
				// ExecuteNonQuery gives the affected row count, 1 for one insert.
				Assert.Equal(1, cmd.ExecuteNonQuery());

				// The new text reuses the id parameter still bound to 7, so the select finds the
				// row just inserted.
				cmd.ComposeSql("select user_name from {$ns}_customer where id = @id");
				Assert.Equal("ann", cmd.ExecuteScalar());
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					Assert.True(reader.Read());
					Assert.Equal("ann", reader.GetString(0));
				}
				// With this factory an unknown parameter name gives ArgumentException, whereas the
				// SqlClient test below expects IndexOutOfRangeException.
				Assert.Throws<ArgumentException>(() => cmd.Set("missing", 1));
			}
		}

		[Fact]
		public void SetWithUnknownNameOnSqlClientIsTracedAndRethrown()
		{
			// A SqlClient factory; nothing is queried, only the parameter lookup in Set is
			// exercised.
			DataFactory sql = new DataFactory(ConfigurationManager.ConnectionStrings["SqlServerStandIn"].ConnectionString, "System.Data.SqlClient");
			using (GenericCommand cmd = new GenericCommand(sql, sql.Connection(), null))
			{
				cmd.AddParameter("known", DbType.Int32);
				// Clears earlier trace output so the next Take holds only what the failing Set
				// wrote.
				RecordingListener.Take();
				Assert.Throws<IndexOutOfRangeException>(() => cmd.Set("unknown", 1));
				Assert.Contains("Was looking for unknown", RecordingListener.Take());
			}
		}

		[Fact]
		public void ParameterlessCommandRunsRawSqlWithNamespace()
		{
			using (ParameterlessCommand cmd = new ParameterlessCommand(this.factory))
			{
				// The select below names dg_customer directly, which is what {$ns}_customer
				// becomes with the configured namespace.
				Assert.Equal(1, cmd.Execute("insert into {$ns}_customer (id, user_name) values (1, 'raw')"));
				using (DbDataReader reader = cmd.ExecuteReader("select user_name from dg_customer"))
				{
					Assert.True(reader.Read());
					Assert.Equal("raw", reader.GetString(0));
				}
				// Empty or null SQL is refused with ArgumentException.
				Assert.Throws<ArgumentException>(() => cmd.Execute(""));
				Assert.Throws<ArgumentException>(() => cmd.ExecuteReader(null));
			}
		}

		[Fact]
		public void GenericBatchRunsEveryStatement()
		{
			new GenericBatch(this.factory).ExecuteBatch(
				"insert into {$ns}_customer (id, user_name) values (1, 'a');\r\ninsert into {$ns}_customer (id, user_name) values (2, 'b');\r\nupdate {$ns}_customer set user_name = 'c' where id = 2");
			// A count of 2 shows both inserts ran; the update changes a value, not the count.
			Assert.Equal(2, this.Count());
		}

		[Fact]
		public void TransactionManagerCommitsOrRollsBack()
		{
			// The first manager commits id 1. The second is disposed without Commit, so id 2 is
			// rolled back and the count is 1.
			using (TransactionManager manager = new TransactionManager(this.factory.Connection()))
			{
				manager.Begin(IsolationLevel.ReadCommitted);
				this.Insert(manager.Transaction.Connection, manager.Transaction, 1);
				manager.Commit();
			}
			using (TransactionManager manager = new TransactionManager(this.factory.Connection()))
			{
				manager.Begin();
				this.Insert(manager.Transaction.Connection, manager.Transaction, 2);
			}
			Assert.Equal(1, this.Count());

			// A rollback that fails, here on a transaction its caller already committed, still closes the connection.
			DbConnection connection = this.factory.Connection();
			TransactionManager committed = new TransactionManager(connection);
			committed.Begin();
			committed.Transaction.Commit();
			// Dispose rethrows the rollback failure instead of hiding it.
			Assert.Throws<InvalidOperationException>(() => committed.Dispose());
			Assert.Equal(ConnectionState.Closed, connection.State);
		}

		[Fact]
		public void ConnectionConsumerSharesAnOpenConnectionOnly()
		{
			DbConnection connection = this.factory.Connection();
			using (TransactionManager manager = new TransactionManager(connection))
			{
				manager.Begin();
				this.Insert(connection, manager.Transaction, 1);
				Assert.Equal(1, new CustomerCounter(this.factory, connection, manager).Count());
			}
			// Disposing the manager without Commit rolls back the insert, so a separate count sees
			// no rows.
			Assert.Equal(0, this.Count());

			using (CustomerCounter counter = new CustomerCounter(this.factory, this.factory.Connection(), null))
			{
				// This connection was never opened and no manager is given, and the test expects
				// Count to throw InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => counter.Count());
			}
		}
	}
}
