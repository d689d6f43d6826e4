/*
 * Declares the public members GenericCommand implements, so callers can depend on this contract
 * instead of the class.
 */
namespace Dataglot
{
    public interface IGenericCommand
    {
        string ConnectionString { get; }
        void ComposeSql(string sql);
        System.Data.Common.DbParameter AddParameter(string name, System.Data.DbType type);
        void Dispose();
        string Compose(string sql);
        void Set(string name, object value);
        System.Data.Common.DbDataReader ExecuteReader();
        System.Data.Common.DbDataReader ExecuteReader(System.Data.CommandBehavior behavior);
        int ExecuteNonQuery();
        object ExecuteScalar();
        bool IsInitialized();
    }
}
