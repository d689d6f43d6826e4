/*
 * Runs raw SQL text without parameters, after replacing "{$ns}" with the configured namespace. It
 * uses the connection the base constructor has already opened.
 */
using System;
using System.Data.Common;
using System.Data;

namespace Dataglot
{
    public class ParameterlessCommand: GenericCommand
    {

        public ParameterlessCommand(DataFactory targetFactory) : base(targetFactory) { }

        /// <summary>
        /// Calls the DbCommand directly, so the base class's SQL check, connection handling and
        /// tracing are not involved; returns the affected row count.
        /// </summary>
        public int Execute(string sql) {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentException("required argument 'sql' is null or empty");
            }

            sql = sql.Replace("{$ns}", this.config.Namespace());

            this.command.CommandText = sql;
            this.command.CommandType = CommandType.Text;
            return this.command.ExecuteNonQuery();
        }

        public DbDataReader ExecuteReader(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentException("required argument 'sql' is null or empty");
            }

            sql = sql.Replace("{$ns}", this.config.Namespace());

            this.command.CommandText = sql;
            this.command.CommandType = CommandType.Text;
            return this.command.ExecuteReader();
        }
    }
}
