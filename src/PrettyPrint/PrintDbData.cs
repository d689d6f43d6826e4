using System;
using System.Text;
using System.Data;

namespace Dataglot.PrettyPrint
{
    public class PrintDbData
    {

        /// <summary>
        /// Writes each table's name, its column names, then one line of values per row, each
        /// followed by " ; ". A NULL value is written as null.
        /// </summary>
        public void DataSet(DataSet set, StringBuilder sb)
        {
            foreach (DataTable table in set.Tables)
            {
                sb.AppendLine(table.TableName);
                foreach (DataColumn column in table.Columns)
                {
                    sb.Append(column.ColumnName);
                    sb.Append(" ; ");
                }
                sb.AppendLine();

                foreach (DataRow row in table.Rows)
                {
                    foreach (object value in row.ItemArray)
                    {
                        sb.Append(value == DBNull.Value ? "null" : value.ToString());
                        sb.Append(" ; ");
                    }
                    sb.AppendLine();
                }
            }
        }
    }
}
