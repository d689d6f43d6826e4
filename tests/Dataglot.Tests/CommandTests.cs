using System;
using System.Data;
using System.Data.Common;
using Dataglot.CrossDb;
using Xunit;

namespace Dataglot.Tests
{
	public class CommandTests
	{
		[Fact]
		public void GenericCommandRunsParameterizedSql()
		{
			DataFactory factory = MariaDb.Factory();
			MariaDb.CreateCustomerTable(factory);
			using (GenericCommand cmd = new GenericCommand(factory))
			{
				Assert.False(cmd.IsInitialized());
				cmd.ComposeSql("insert into {$ns}_customer (id, user_name) values (@id, @user_name)");
				Assert.True(cmd.IsInitialized());
				cmd.AddParameter("id", DbType.Int64);
				cmd.AddParameter("user_name", DbType.String);
				cmd.Set("id", 7L);
				cmd.Set("user_name", "ann");
				Assert.Equal(1, cmd.ExecuteNonQuery());
			}
		}
	}
}
