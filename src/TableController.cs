/*
 * Maps rows of one table to objects of type T and back, using reflection over public properties. A
 * subclass sets tableName and the columns map and implements the public abstract methods by
 * calling the Process methods. Each Process method builds its GenericCommand from a SQL template
 * on first use and caches it. Later calls only change parameter values. Every command runs on one
 * connection, either shared by the caller with a transaction or created here and then closed by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;
using System.Data.Common;

namespace Dataglot
{

	/// <summary>
	/// T supplies Id and ValidateRequirements through ISupportId and needs a parameterless
	/// constructor. Each property that is read or written needs a column named by
	/// NameUtils.SplitParameterWordsWithUnderscore from the property name.
	/// </summary>
	public abstract class TableController<T> : IDisposable where T: ISupportId, new()
	{

        /// <summary>
        /// True only when the constructor created the connection; only then does Dispose close it.
        /// </summary>
        private readonly bool needToDispose;

		protected readonly DataFactory factory;
        protected string tableName;
		/// <summary>
		/// Keys are column names, used verbatim in SQL and, prefixed with "@", as parameter names;
		/// values are the parameters' DbTypes.
		/// </summary>
		protected Dictionary<string, DbType> columns;
		protected GenericCommand existsCommand;
		protected GenericCommand selectCommand;
		protected GenericCommand selectListCommand;
		protected GenericCommand selectListSimpleCommand;
		protected GenericCommand updateCommand;
		protected GenericCommand insertCommand;
		protected GenericCommand deleteCommand;
        protected DbConnection sharedConnection;
        protected DbTransaction sharedTransaction;

		protected string exitsSql = "select 1 from {table_name} where id = @id ";
		protected string selectSql = "select ... from {table_name} where id = @id ";
		protected string selectListSql = "select ... from {table_name} where id > @fromId and id <= @toId ";
		protected string selectListSimpleSql = "select ... from {table_name}";
		protected string updateSql = "update {table_name} set ... where id = @id ";
		protected string insertSql = "insert into {table_name} (...) values ( @{values} )";
		protected string deleteSql = "delete from {table_name} where id = @id ";

        public abstract T Select(long id);
        public abstract bool Exists(long id);
        public abstract List<T> SelectList(int from, int to);
        public abstract T Insert(T setting);
        public abstract T Update(T setting);
        public abstract void Delete(long id);

        /// <summary>
        /// Passing a connection or a transaction selects shared mode; passing both null creates a
        /// connection from the factory. That connection is not opened here; GenericCommand opens it
        /// at the first execution because it is closed.
        /// </summary>
        protected TableController(DataFactory targetFactory, DbConnection connection, DbTransaction transaction)
		{
            this.factory = targetFactory;

            // A transaction passed without a connection leaves sharedConnection null, and every
            // Process method then throws.
            if ((connection != null) || (transaction != null))
            {
                Utils.TraceApp.Verbose(() => "Table controller is using shared connection");
                this.sharedConnection = connection;
                this.sharedTransaction = transaction;
                this.needToDispose = false;


            }
            else 
            {
                Utils.TraceApp.Verbose(() => "Table controller is creating own connection");
                this.sharedConnection = targetFactory.Connection();
                this.needToDispose = true;
            }
		}

        /// <summary>
        /// Returns whether a row with this id exists; an id of 0 is rejected.
        /// </summary>
        protected bool ProcessExists(long id)
        {
            if (id == 0)
            {
                throw new InvalidOperationException("Id of 0 is invalid");
            }

            if ((existsCommand == null) || (existsCommand.IsInitialized() == false))
            {
                //composition
                string sql = exitsSql.Replace("{table_name}", tableName);
                
                if (sharedConnection == null)
                    {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                // Commands always use GenericCommand's shared-connection mode, even for a
                // connection made here, so the connection's lifetime is governed by this class's
                // Dispose.
                existsCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                existsCommand.AddParameter("id", DbType.Int64);
                existsCommand.ComposeSql(sql);
            }

            existsCommand.Set("id", id);
            // HasRows answers the question without reading the row.
            using (DbDataReader reader = existsCommand.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (reader.HasRows)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new T with Id preset, fills it from the matching row and validates it; throws
        /// when no row matches.
        /// </summary>
        protected T ProcessSelect(long id)
        {
            if (id == 0)
            {
                throw new InvalidOperationException("Id of 0 is invalid");
            }

            if (tableName == null)
            {
                throw new InvalidOperationException("tableName needs to be set");
            }

            T setting = new T();
            setting.Id = id;

            if ((selectCommand == null) || (selectCommand.IsInitialized() == false))
            {
                //composition
                string sql = selectSql.Replace("...", string.Join(", ", columns.Keys.ToArray())).Replace("{table_name}", tableName);

                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                selectCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                selectCommand.AddParameter("id", DbType.Int64);
                selectCommand.ComposeSql(sql);
            }

            selectCommand.Set("id", id);
            using (DbDataReader reader = selectCommand.ExecuteReader(CommandBehavior.SingleRow))
            {
                // HasRows is checked before Read, so a missing id gives a clear message.
                if (reader.HasRows == false)
                {
                    throw new InvalidOperationException("Failed to find a row with id of " + id);
                }
                reader.Read();

                // Properties come from T's base class when it has one other than object. E.g. for
                // Setting : SettingBase, only SettingBase's public properties are filled.
                Type type = ExtractBaseType(setting);
                PropertyInfo[] fields = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

                foreach (var field in fields)
                {
                    if (field != null && field.CanWrite)
                    {
                        // Enums are parsed from the column value's text, so a stored name or
                        // number both work. Integer 2 becomes "2" and then the member whose value
                        // is 2.
                        if (field.PropertyType.IsEnum == true)
                        {
                            if (reader.IsDBNull(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))) == false)
                            {
                                field.SetValue(setting, Enum.Parse(field.PropertyType, reader.GetValue(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))).ToString()), null);
                            }
                        }
                        else
                        {
                            // A NULL column leaves the property at its default from new T().
                            // Otherwise the raw value is assigned, so its type must suit the
                            // property or SetValue throws.
                            if (reader.IsDBNull(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))) == false)
                            {
                                field.SetValue(setting, reader.GetValue(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))), null);
                            }
                        }
                    }
                }
            }
            //throw if needed
            setting.ValidateRequirements();

            return setting;
        }

        /// <summary>
        /// Both bounds must be positive to select a range; otherwise the whole table comes back.
        /// E.g. (10, 20) gives ids 11 to 20, while (0, 20) gives every row.
        /// </summary>
        protected List<T> ProcessSelectList(int from, int to)
        {
            if (from > 0 && to > 0)
            {
                Utils.TraceApp.Verbose(() => "Processing a range");
                return RangedList(from, to);
            }

            Utils.TraceApp.Verbose(() => "Processing a entire list");
            return SimpleList();
        }

        /// <summary>
        /// This query has no parameters, so after the first call the same text is simply run again.
        /// </summary>
        List<T> SimpleList()
        {

            if ((selectListSimpleCommand == null) || (selectListSimpleCommand.IsInitialized() == false))
            {
                //composition
                string sql = selectListSimpleSql.Replace("...", string.Join(", ", columns.Keys.ToArray())).Replace("{table_name}", tableName);

                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                selectListSimpleCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                selectListSimpleCommand.ComposeSql(sql);
            }

            using (DbDataReader reader = selectListSimpleCommand.ExecuteReader(CommandBehavior.SingleResult))
            {
                return BindList(reader);
            }
        }

        List<T> RangedList(int fromId, int toId)
        {
            if ((selectListCommand == null) || (selectListCommand.IsInitialized() == false))
            {
                //composition
                string sql = selectListSql.Replace("...", string.Join(", ", columns.Keys.ToArray())).Replace("{table_name}", tableName);

                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                selectListCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                selectListCommand.AddParameter("fromId", DbType.Int64);
                selectListCommand.AddParameter("toId", DbType.Int64);
                selectListCommand.ComposeSql(sql);
            }

            selectListCommand.Set("fromId", fromId);
            selectListCommand.Set("toId", toId);
            using (DbDataReader reader = selectListCommand.ExecuteReader(CommandBehavior.SingleResult))
            {
                return BindList(reader);
            }

        }

        /// <summary>
        /// Unlike ProcessSelect, this reads every property of the runtime type. Like it, a null
        /// column leaves the property at its default.
        /// </summary>
        List<T> BindList(DbDataReader reader)
        {
            List<T> list = new List<T>();
            // An empty result gives an empty list, never null.
            if (reader.HasRows == false)
            {
                return list;
            }

            while (reader.Read())
            {
                T setting = new T();
                PropertyInfo[] fields = setting.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                foreach (var field in fields)
                {
                    if (field != null && field.CanWrite && reader.IsDBNull(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))) == false)
                    {
                        if (field.PropertyType.IsEnum == true)
                        {
                            field.SetValue(setting, Enum.Parse(field.PropertyType, reader.GetValue(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))).ToString()), null);
                        }
                        else
                        {
                            field.SetValue(setting, reader.GetValue(reader.GetOrdinal(NameUtils.SplitParameterWordsWithUnderscore(field.Name))), null);
                        }
                    }
                }

                list.Add(setting);
            }//end of each row

            return list;
        }

        /// <summary>
        /// Inserts setting and returns a fresh copy read back through ProcessSelect, so values set
        /// by the database show up in the result.
        /// </summary>
        protected T ProcessInsert(T setting)
        {
            if ((insertCommand == null) || (insertCommand.IsInitialized() == false))
            {
                // The id column is left out of the column list only on MS SQL, where the server generates it.
                string sql = insertSql.Replace("...", string.Join(", ", columns.Keys.Where(prop => (prop != "id") || (factory.IsMsSql == false)).ToArray()));

                if (tableName == null)
                {
                    throw new InvalidOperationException("tableName needs to be set");
                }

                // "@{values}" becomes "@" plus the same names joined with ", @". E.g. columns id,
                // name and value on MS SQL give "insert into settings (name, value) values (
                // @name, @value )".
                sql = sql.Replace("{values}", string.Join(", @", columns.Keys.Where(prop => (prop != "id") || (factory.IsMsSql == false)).ToArray())).Replace("{table_name}", tableName);

                if (factory.IsMsSql)
                {
                    // ExecuteScalar reads this appended SELECT, which returns the identity
                    // generated within this insert's scope.
                    sql += ";SELECT NEWID = SCOPE_IDENTITY();";
                }

                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                insertCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                insertCommand.ComposeSql(sql);

                // Parameter names carry the "@" prefix, and the Set calls below use the same
                // prefixed names.
                foreach (var col in columns)
                {
                    if (col.Key != "id")
                    {
                        insertCommand.AddParameter("@" + col.Key, col.Value);
                    }
                    else if ((col.Key == "id") && (factory.IsMsSql == false))
                    {
                        //doesn't autoincrement fields, so we'll include it here
                        insertCommand.AddParameter("@id", col.Value);
                    }
                }
            }


            Type type = ExtractBaseType(setting);
            PropertyInfo[] fields = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Only simple-typed properties are sent, and each needs a parameter under its derived
            // column name, or Set throws. Null values become DBNull.
            foreach (var field in fields)
            {
                if (field.Name.ToLower() != "id")
                {
                    if (IsSimpleType(field.PropertyType))
                    {
                        insertCommand.Set("@" + NameUtils.SplitParameterWordsWithUnderscore(field.Name), NullUtils.ConvertNullToDbNull(field.GetValue(setting, null)));
                    }
                }
                else if ((field.Name.ToLower() == "id") && (factory.IsMsSql == false) && (IsSimpleType(field.PropertyType)))
                {
                    insertCommand.Set("@" + NameUtils.SplitParameterWordsWithUnderscore(field.Name), NullUtils.ConvertNullToDbNull(field.GetValue(setting, null)));
                }

            }

            // Validation runs after the parameters are filled and before anything is written.
            setting.ValidateRequirements();

            object result = insertCommand.ExecuteScalar();

            // A nonzero Id from the caller is kept; otherwise the scalar result becomes the id,
            // e.g. SCOPE_IDENTITY's decimal 42 converts to 42L.
            if (setting.Id == 0)
            {
                setting.Id = Convert.ToInt64(result);
            }


            // ProcessSelect throws if no row has this id, so reading back also confirms the
            // insert.
            T reloaded = ProcessSelect(setting.Id);
            reloaded.ValidateRequirements();
            return reloaded;

        }

        /// <summary>
        /// Returns the runtime type's base class unless that is System.Object, else the runtime
        /// type itself. E.g. Setting : SettingBase gives SettingBase, while a plain Setting gives
        /// Setting.
        /// </summary>
        Type ExtractBaseType(T setting)
        {
            Type type = setting.GetType();
            Type baseType;
            if ((type.BaseType != null) && (type.BaseType.ToString() != "System.Object"))
            {
                baseType = type.BaseType;
            }
            else
            {
                baseType = type;
            }
            return baseType;
        }

        /// <summary>
        /// The existence check runs first, so a missing id fails with a clear message before any
        /// UPDATE is sent; returns the row as read back afterwards.
        /// </summary>
        protected T ProcessUpdate(T setting)
        {
            if (setting.Id == 0)
            {
                throw new InvalidOperationException("Id of 0 is invalid");
            }

            if (ProcessExists(setting.Id) == false)
            {
                throw new InvalidOperationException("Row for id " + setting.Id + " doesn't exist. Can't update.");
            }

            if ((updateCommand == null) || (updateCommand.IsInitialized() == false))
            {
                //composition
                StringBuilder sb = new StringBuilder();
                // On MS SQL the id column is left out of SET but still used in WHERE.
                foreach (var col in columns.Keys)
                {
                    if ((col.ToLower() == "id") && (factory.IsMsSql))
                    {
                        Utils.TraceApp.Verbose(() => "Skipping adding the ID to the sql, probably because we think we are using SQL and the ID's are numeric auto id's");
                    }
                    else
                    {
                        sb.Append(col + " = @" + col + ",");
                    }
                }
                // Drops the trailing comma, so "name = @name,value = @value," becomes "name =
                // @name,value = @value". At least one column must remain, otherwise Length - 1 is
                // -1 and Substring throws.
                string setClause = sb.ToString().Substring(0, sb.Length - 1);

                if (tableName == null)
                {
                    throw new InvalidOperationException("tableName needs to be set");
                }


                string sql = updateSql.Replace("...", setClause).Replace("{table_name}", tableName);

                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                updateCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);

                // Every column, id included, gets a parameter, because the WHERE clause needs @id
                // even when SET omits it.
                foreach (var col in columns)
                {
                    updateCommand.AddParameter("@" + col.Key, col.Value);
                }

                updateCommand.ComposeSql(sql);
            }

            Type type = ExtractBaseType(setting);

            PropertyInfo[] fields = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var field in fields)
            {
                // Id is a simple type as well, so it fills @id here.
                if (IsSimpleType(field.PropertyType))
                {
                    updateCommand.Set("@" + NameUtils.SplitParameterWordsWithUnderscore(field.Name), NullUtils.ConvertNullToDbNull(field.GetValue(setting, null)));
                }

            }

            int count = updateCommand.ExecuteNonQuery();

            // Guards against no row matching at the moment the UPDATE ran.
            if (count == 0)
            {
                throw new InvalidOperationException("Expected a row to be updated, but none were.");
            }

            T reloaded = ProcessSelect(setting.Id);
            reloaded.ValidateRequirements();
            return reloaded;

        }

        /// <summary>
        /// Value types, which include enums and DateTime, count as simple, and so do strings; other
        /// reference types are not written.
        /// </summary>
        public bool IsSimpleType(Type currentType)
        {
            if (currentType.IsValueType) { return true; }
            if (currentType.ToString() == "System.String")      { return true; }
            if (currentType.ToString() == "System.DateTime")    { return true; }
            return false;
        }

        /// <summary>
        /// Confirms the row exists before deleting; 0 and unknown ids throw.
        /// </summary>
        protected void ProcessDelete(long id)
        {
            if (id == 0)
            {
                throw new InvalidOperationException("Id of 0 is invalid");
            }

            if (ProcessExists(id) == false)
            {
                throw new InvalidOperationException("Row for id " + id + " doesn't exist. Can't update.");
            }

            if ((deleteCommand == null) || (deleteCommand.IsInitialized() == false))
            {
                if (sharedConnection == null)
                {throw new InvalidOperationException("sharedConnection must be set before attempting to process any command");}

                deleteCommand = new GenericCommand(factory, sharedConnection, sharedTransaction);
                // The parameter is added only once; the SQL text is recomposed on every call and
                // comes out the same each time.
                deleteCommand.AddParameter("@id", DbType.Int64);
            }

            deleteCommand.Set("@id", id);

            string sql = deleteSql.Replace("{table_name}", tableName);

            deleteCommand.ComposeSql(sql);
            deleteCommand.ExecuteNonQuery();
        }

        //------------------ Disposable code --------------------

        public void Dispose()
        {
            // Only a connection the constructor created is closed and disposed; a shared one stays
            // with the caller.
            if(needToDispose == true) {
            if(sharedTransaction != null) {sharedTransaction.Commit(); sharedTransaction.Dispose();}
            if(sharedConnection != null) {if(sharedConnection.State == ConnectionState.Open) {sharedConnection.Close();} sharedConnection.Dispose();}
            }
        }


    }
}
