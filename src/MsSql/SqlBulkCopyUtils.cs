/*
 * Declares an empty class whose only member is a public parameterless constructor.
 */
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Data.Common;


namespace Dataglot.MsSql
{
	public class SqlBulkCopyUtils
	{
		public SqlBulkCopyUtils()
		{
		}
	}
}
