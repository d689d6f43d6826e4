/*
 * Exercises CustomerController's insert, read, update, delete, exists and list operations through
 * a MariaDb-backed factory, using ids chosen by the caller. xUnit builds a new instance for each
 * test, so the constructor prepares the customer table before every test. The last test hands the
 * controller an external connection and transaction and checks that uncommitted rows do not
 * survive.
 */
using System;
using System.Data.Common;
using System.Linq;
using Xunit;

namespace Dataglot.Tests
{
	public class TableControllerTests
	{
		readonly DataFactory factory = MariaDb.Factory();
		/// <summary>
		/// Static so every NewCustomer shares one timestamp that the assertions compare against.
		/// </summary>
		static readonly DateTime created = new DateTime(2026, 3, 4, 5, 6, 7);

		public TableControllerTests()
		{
			MariaDb.CreateCustomerTable(this.factory);
		}

		/// <summary>
		/// Fills every column except Note, which stays null so reading nulls is covered.
		/// </summary>
		static Customer NewCustomer(long id, string name)
		{
			return new Customer { Id = id, UserName = name, IsActive = true, CreatedOn = created, Color = Color.Blue };
		}

		[Fact]
		public void CrudOnCallerIds()
		{
			using (CustomerController controller = new CustomerController(this.factory))
			{
				Customer stored = controller.Insert(NewCustomer(5, "ann"));
				// Every field of the returned entity is compared, with Note expected as null.
				Assert.Equal(new object[] { 5L, "ann", true, created, Color.Blue, null },
					new object[] { stored.Id, stored.UserName, stored.IsActive, stored.CreatedOn, stored.Color, stored.Note });
				Assert.True(controller.Exists(5));
				Assert.False(controller.Exists(6));

				stored.Note = "vip";
				stored.IsActive = false;
				Customer changed = controller.Update(stored);
				Assert.Equal("vip", changed.Note);
				Assert.False(changed.IsActive);
				Assert.Equal("vip", controller.Select(5).Note);

				controller.Delete(5);
				Assert.False(controller.Exists(5));
			}
		}

		[Fact]
		public void SelectListReadsRangesAndNulls()
		{
			using (CustomerController controller = new CustomerController(this.factory))
			{
				foreach (long id in new long[] { 1, 2, 3 })
					controller.Insert(NewCustomer(id, "c" + id));

				Assert.Null(controller.Select(2).Note);
				// The first argument skips rows in id order: (1, 3) skips id 1 and yields ids 2
				// and 3, since only two rows remain.
				Assert.Equal(new long[] { 2, 3 }, controller.SelectList(1, 3).Select(c => c.Id).ToArray());
				Customer[] all = controller.SelectList(0, 3).ToArray();
				Assert.Equal(new long[] { 1, 2, 3 }, all.Select(c => c.Id).ToArray());
				Assert.Equal(new object[] { "c1", true, created, Color.Blue, null },
					new object[] { all[0].UserName, all[0].IsActive, all[0].CreatedOn, all[0].Color, all[0].Note });
				// Skipping 3 of 3 rows leaves nothing, whatever the second argument.
				Assert.Empty(controller.SelectList(3, 9));
			}
		}

		[Fact]
		public void MissingRowsZeroIdsAndInvalidEntitiesAreRefused()
		{
			using (CustomerController controller = new CustomerController(this.factory))
			{
				// The error for a missing row names the requested id.
				Assert.Contains("99", Assert.Throws<InvalidOperationException>(() => controller.Select(99)).Message);
				Assert.Throws<InvalidOperationException>(() => controller.Update(NewCustomer(99, "x")));
				Assert.Throws<InvalidOperationException>(() => controller.Delete(99));
				// Id 0 is refused by every id-based operation rather than treated as a missing
				// row.
				Assert.Throws<InvalidOperationException>(() => controller.Exists(0));
				Assert.Throws<InvalidOperationException>(() => controller.Select(0));
				Assert.Throws<InvalidOperationException>(() => controller.Update(NewCustomer(0, "x")));
				Assert.Throws<InvalidOperationException>(() => controller.Delete(0));

				// A null UserName makes Insert fail, and the following check shows that no row
				// with id 8 exists afterwards.
				Assert.Throws<InvalidOperationException>(() => controller.Insert(NewCustomer(8, null)));
				Assert.False(controller.Exists(8));
			}
		}

		[Fact]
		public void SharedConnectionAndTransactionRollBack()
		{
			DbConnection connection = this.factory.Connection();
			using (TransactionManager manager = new TransactionManager(connection))
			{
				manager.Begin();
				// The controller runs on the caller's connection and transaction instead of
				// opening its own.
				using (CustomerController controller = new CustomerController(this.factory, connection, manager.Transaction))
				{
					controller.Insert(NewCustomer(1, "ann"));
					controller.Insert(NewCustomer(2, "bob"));
					Assert.Equal(2, controller.SelectList(0, 0).Count);
				}
				// Disposing the controller leaves open a connection it was handed.
				Assert.Equal(System.Data.ConnectionState.Open, connection.State);
			}

			// The manager was disposed without a commit, so a fresh controller on its own
			// connection finds neither inserted row.
			using (CustomerController controller = new CustomerController(this.factory))
			{
				Assert.Empty(controller.SelectList(0, 0));
			}
		}
	}
}
