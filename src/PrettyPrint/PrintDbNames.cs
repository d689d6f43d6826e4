/*
 * Returns a command's SQL text or a connection's connection string unchanged, as display strings.
 */
using System;
using System.Data.Common;

namespace Dataglot.PrettyPrint
{
    public class PrintDbNames
    {
        public String DbCommand(DbCommand command)
        {
            return command.CommandText;
        }

        public String DbConnection(DbConnection connection)
        {
            return connection.ConnectionString;
        }
    }
}
