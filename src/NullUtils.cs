/*
 * Converts between CLR null and DBNull when writing parameter values and when reading results.
 */
using System;

namespace Dataglot
{
    public class NullUtils
    {

        /// <summary>
        /// A Type value becomes its full name, e.g. typeof(int) becomes "System.Int32".
        /// </summary>
        public static object ConvertNullToDbNull(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (value is Type)
                { value = value.ToString(); }

            return value;
        }

        /// <summary>
        /// Matching is by full type name. Nullable&lt;int&gt; matches none of the names and, being
        /// a value type, gets DBNull back; other reference types get null.
        /// </summary>
        public static object NeutralizeNulls(object value, Type type)
        {

            if (value != DBNull.Value)
            { return value; }

            if (type.ToString() == "System.String") { return ""; }
            if (type.ToString() == "System.Int32") { return 0; }
            if (type.ToString() == "System.Int64") { return 0L; }
            if (type.ToString() == "System.Boolean") { return false; }
            if (type.ToString() == "System.DateTime") { return new DateTime(); }

            if (type.IsValueType == false) { return null; }

            return value;

        }
    }
}
