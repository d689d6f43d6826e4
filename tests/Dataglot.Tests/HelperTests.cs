/*
 * Tests Dataglot's formatting and utility helpers, none of which needs a database. PrintDbData and
 * PrintDbNames print data sets, commands and connections, and TraceSql.FormatCommand prints
 * command text with its parameters. The TraceApp levels and SingleShotPerfTracer are checked
 * through what RecordingListener captures. NameUtils, NullUtils and EnumUtils conversions are
 * checked directly. Size gives EnumUtils one member with a Description attribute and one without.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Dataglot.PrettyPrint;
using Dataglot.Utils;
using Xunit;

namespace Dataglot.Tests
{
	public enum Size
	{
		[Description("Extra large")]
		ExtraLarge,
		Small
	}

	public class HelperTests
	{
		static readonly string nl = Environment.NewLine;

		[Fact]
		public void PrintDbDataWritesEachTable()
		{
			DataSet set = new DataSet();
			DataTable people = set.Tables.Add("people");
			people.Columns.Add("id", typeof(int));
			people.Columns.Add("name", typeof(string));
			people.Rows.Add(1, "ann");
			people.Rows.Add(2, DBNull.Value);
			DataTable tags = set.Tables.Add("tags");
			tags.Columns.Add("tag", typeof(string));
			tags.Rows.Add("new");

			StringBuilder sb = new StringBuilder();
			new PrintDbData().DataSet(set, sb);
			// Each table prints its name, a header line and one line per row. Every value is
			// followed by " ; ", and DBNull prints as null.
			Assert.Equal("people" + nl + "id ; name ; " + nl + "1 ; ann ; " + nl + "2 ; null ; " + nl
				+ "tags" + nl + "tag ; " + nl + "new ; " + nl, sb.ToString());
		}

		[Fact]
		public void PrintDbNamesAndPerfTracer()
		{
			SqlConnection connection = new SqlConnection("Data Source=server;Initial Catalog=shop");
			Assert.Equal("select 1", new PrintDbNames().DbCommand(new SqlCommand("select 1")));
			Assert.Equal("Data Source=server;Initial Catalog=shop", new PrintDbNames().DbConnection(connection));

			RecordingListener.Take();
			// Even an empty using block yields an "Elapsed time" line by the time it ends.
			using (new SingleShotPerfTracer())
			{
			}
			Assert.Contains("Elapsed time : ", RecordingListener.Take());
		}

		[Fact]
		public void FormatCommandWritesTextAndParameters()
		{
			SqlCommand text = new SqlCommand("select @a, @b");
			text.Parameters.Add(new SqlParameter("@a", 5));
			text.Parameters.Add(new SqlParameter("@b", DBNull.Value));
			text.Parameters.Add(new SqlParameter("@c", SqlDbType.Int));
			StringBuilder sb = new StringBuilder();
			new TraceSql().FormatCommand(text, sb);
			// @a shows its value and @b, set to DBNull, shows nothing after the equals sign. @c,
			// given a type but no value, shows null with a note that it is not DbNull.Value.
			Assert.Equal("select @a, @b" + nl + "@a = 5 ; @b =  ; @c = null (not DbNull.Value) ; ", sb.ToString());

			SqlCommand procedure = new SqlCommand("sp_who") { CommandType = CommandType.StoredProcedure };
			sb.Clear();
			new TraceSql().FormatCommand(procedure, sb);
			// A stored procedure prints as EXECUTE and its name, and with no parameters nothing
			// follows the line break.
			Assert.Equal("EXECUTE sp_who" + nl, sb.ToString());
		}

		[Fact]
		public void TraceAppWritesVerboseWarningsAndErrors()
		{
			RecordingListener.Take();
			TraceApp.Verbose("verbose {0}", 1);
			TraceApp.Warn(() => "warned");
			TraceApp.Error("failed {0}", "here");
			string written = RecordingListener.Take();
			Assert.Contains("Verbose", written);
			Assert.Contains("verbose 1", written);
			Assert.Contains("Warning", written);
			Assert.Contains("warned", written);
			Assert.Contains("Error", written);
			Assert.Contains("failed here", written);
		}

		[Fact]
		public void NameUtilsConvertsNames()
		{
			// tbl_group becomes TblGroup, and UserName splits to user_name, the same mapping the
			// Customer fixture relies on.
			Assert.Equal("TblGroup", NameUtils.ConvertToCSharp("tbl_group"));
			Assert.Equal("user_name", NameUtils.SplitParameterWordsWithUnderscore("UserName"));
		}

		[Fact]
		public void NullUtilsConvertsNulls()
		{
			Assert.Equal(DBNull.Value, NullUtils.ConvertNullToDbNull(null));
			// For a Type argument the test expects its full name back as a string.
			Assert.Equal("System.String", NullUtils.ConvertNullToDbNull(typeof(string)));
			Assert.Equal(4, NullUtils.ConvertNullToDbNull(4));

			// DBNull becomes the type's default for string, int, long, bool and DateTime. Uri gets
			// null, decimal keeps DBNull, and a non-null value passes through unchanged.
			Assert.Equal("", NullUtils.NeutralizeNulls(DBNull.Value, typeof(string)));
			Assert.Equal(0, NullUtils.NeutralizeNulls(DBNull.Value, typeof(int)));
			Assert.Equal(0L, (long)NullUtils.NeutralizeNulls(DBNull.Value, typeof(long)));
			Assert.Equal(false, NullUtils.NeutralizeNulls(DBNull.Value, typeof(bool)));
			Assert.Equal(new DateTime(), NullUtils.NeutralizeNulls(DBNull.Value, typeof(DateTime)));
			Assert.Null(NullUtils.NeutralizeNulls(DBNull.Value, typeof(Uri)));
			Assert.Equal(DBNull.Value, NullUtils.NeutralizeNulls(DBNull.Value, typeof(decimal)));
			Assert.Equal("kept", NullUtils.NeutralizeNulls("kept", typeof(string)));
		}

		[Fact]
		public void EnumUtilsGetsDescriptions()
		{
			Assert.Equal("Extra large", EnumUtils.GetDescription(Size.ExtraLarge));
			Assert.Equal("Small", EnumUtils.GetDescription(Size.Small));
			// 7 is not a member of Size, so a fixed text comes back instead of a description.
			Assert.Equal("Null FieldInfo, Invalid enumeration", EnumUtils.GetDescription((Size)7));
		}
	}
}
