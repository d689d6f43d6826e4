/*
 * Gives subclasses one database connection and transaction to work in. The connection and
 * transaction are either owned by this object or borrowed from a caller. When owned,
 * OpenConnection creates the connection from the factory and opens it. BeginTransaction then wraps
 * it in a new TransactionManager, CommitIfRequired commits, and Dispose releases both, so
 * subclasses call them in that order. When borrowed, the caller's connection must already be open.
 * Beginning, committing and disposing then leave the caller's connection and transaction alone.
 */
using System;
using System.Data.Common;
using System.Data;

namespace Dataglot
{
    public class ConnectionConsumer : IDisposable
    {
        protected DbConnection con { get; set; }
        /// <summary>
        /// Reads through the transaction manager, so when the connection is owned it can be read
        /// only after BeginTransaction has created one.
        /// </summary>
        protected DbTransaction Transaction
        {
            get
            {
                return this.transactionManager.Transaction;
            }
        }

        private readonly bool needToManageConnection;
        protected readonly DataFactory factory;

        private TransactionManager transactionManager;

        public ConnectionConsumer(DataFactory targetFactory)
        {
            this.needToManageConnection = true;
            this.factory = targetFactory;
        }

        /// <summary>
        /// The transaction manager is not checked; if it is null, reading Transaction throws.
        /// </summary>
        public ConnectionConsumer(DataFactory sharedFactory, DbConnection sharedConnection, TransactionManager sharedTransactionManager)
        {
            if (sharedFactory == null)
                { throw new ArgumentNullException("sharedFactory", "Data factory is null"); }

            if (sharedConnection == null)
                { throw new ArgumentNullException("sharedConnection", "sharedConnection is null"); }

            this.needToManageConnection = false;
            this.factory = sharedFactory;
            this.con = sharedConnection;
            this.transactionManager = sharedTransactionManager;
        }

        protected void OpenConnection()
        {
            if (this.needToManageConnection == true)
            {
                //we need to handle opening & closing

                //if connection is null create a new one
                if (con == null)
                { con = this.factory.Connection(); }

                //make sure connection is open
                if (con.State != ConnectionState.Open)
                { con.Open(); }
            }
            else
            {
                //we don't need to handle closing, but we do need to handle opening

                if (con == null)
                { 
                    throw new InvalidOperationException("Expected non-null connection, but was null"); 
                }

                // A borrowed connection is never opened here; it must arrive already open.
                if (con.State != ConnectionState.Open)
                {
                    throw new InvalidOperationException("Expected open connection, but it was wasn't");
                }
            }

        }

        protected void BeginTransaction()
        {
            if (this.needToManageConnection == true)
            {
                // OpenConnection has to run first, because it is what creates an owned connection.
                if (con == null)
                    { throw new InvalidOperationException("connection required to start a transaction"); }

                // Each call replaces the manager, so a second BeginTransaction loses the reference
                // to the first.
                this.transactionManager = new TransactionManager(con);
                this.transactionManager.Begin();
            }
        }

        protected void CommitIfRequired()
        {
            // With a borrowed connection, committing is left to whoever owns the transaction.
            if (this.needToManageConnection == true)
            {
                this.transactionManager.Commit();
            }
        }

        public void Dispose()
        {
           if(this.needToManageConnection == true) {
            // The transaction is disposed before the connection it runs on.
            if(this.transactionManager != null) { this.transactionManager.Dispose(); }
            if(con  != null) {con.Dispose(); }
           }
        }
    }
}
