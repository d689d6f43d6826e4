/*
 * Writes SQL diagnostics to a TraceSource named Dataglot.Sql, whose listeners and switch come from
 * the application's diagnostics configuration. It formats commands with their parameters, server
 * info messages with their errors, and failed commands with the exception message.
 */
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data.Common;
using System.Text;
using System.Data;

namespace Dataglot.Utils
{
	public class TraceSql
	{
		TraceSource trace;

		public TraceSql()
		{
			trace = new TraceSource("Dataglot.Sql");
		}

		public TraceSource Source { get { return this.trace; } }

		public void TraceSqlInfoMessageEventArgs(SqlInfoMessageEventArgs sqlInfo)
		{
			trace.TraceInformation("InfoMessage: " + sqlInfo.Source);
			trace.TraceInformation("InfoMessage: " + sqlInfo.Message);

			foreach (SqlError error in sqlInfo.Errors)
			{
				// Each SqlError becomes an Error event with id 0, after the source and message
				// lines logged as information.
				trace.TraceEvent(TraceEventType.Error, 0, "SQL Error " + error.Number
					+ ": at line number " + error.LineNumber + " :" + error.Message);

			}
		}

		public void TraceCommand(DbCommand command)
		{
			StringBuilder sb = new StringBuilder();
			FormatCommand(command, sb);
			// The leading newline puts the command text on its own lines in the trace output.
			trace.TraceInformation(System.Environment.NewLine + sb.ToString());
		}

		public void FormatCommand(DbCommand command, StringBuilder sb)
		{
			if (command.CommandType == CommandType.StoredProcedure)
			{
				sb.AppendLine("EXECUTE " + command.CommandText);
			}
			else if (command.CommandType == CommandType.Text)
			{
				sb.AppendLine(command.CommandText);
			}
			else if (command.CommandType == CommandType.TableDirect)
			{
				sb.AppendLine("For table : " + command.CommandText);
			}

			foreach (DbParameter param in command.Parameters)
			{
				sb.Append(param.ParameterName);
				sb.Append(" = ");
				if (param.Value != null)
					sb.Append(param.Value.ToString());
				else
					sb.Append("null (not DbNull.Value)");
				sb.Append(" ; ");
			}
		}


		internal void TraceSqlException(SqlException ex, DbCommand command)
		{
			trace.TraceInformation("Command failed with text of " + command.CommandText
				+ " and message of " + ex.Message);
		}

		public void TraceDbException(DbException dbEx, DbCommand command)
		{
			trace.TraceInformation("Command failed with text of " + command.CommandText
				+ " and message of " + dbEx.Message);
		}
	}
}
