/*
 * Wraps one connection and one transaction so that a using block commits only on an explicit
 * Commit and otherwise rolls back. Begin opens the connection if needed and starts the
 * transaction; Dispose rolls back or just disposes the transaction, then closes and disposes the
 * connection, so the manager takes ownership of the connection passed in.
 */
using System.Data.Common;
using System.Data;
using System;

namespace Dataglot
{
	public class TransactionManager : IDisposable
	{

		readonly DbConnection con;
		bool isCommitted;

		public TransactionManager(DbConnection dbConnection)
		{
			con = dbConnection;
		}

		public DbTransaction Transaction { get; private set; }

		public void Begin()
		{
			if (con.State == ConnectionState.Closed)
				con.Open();

			Transaction = con.BeginTransaction();
		}

		public void Begin(IsolationLevel level)
		{
			if (con.State == ConnectionState.Closed)
				con.Open();

			Transaction = con.BeginTransaction(level);
		}

		public void Commit()
		{
			// Set before committing, so if Commit throws, Dispose skips Rollback and only disposes
			// the transaction; Commit without Begin marks the manager committed and does nothing
			// else.
			isCommitted = true;

			if (Transaction != null)
				Transaction.Commit();
		}

		public void Dispose()
		{
			try
			{
				if (!isCommitted)
				{
					if (Transaction != null)
					{
						try
						{
							Transaction.Rollback();
						}
						finally
						{
							Transaction.Dispose();
						}
					}
				}
				else
				{
					if (Transaction != null)
						Transaction.Dispose();
				}
			}
			finally
			{
				// The connection is closed and disposed even if the rollback throws.
				if (con != null)
				{
					if (con.State == ConnectionState.Open)
						con.Close();

					con.Dispose();
				}
			}
		}

	}
}
