/*
 * Lists database kinds; None comes first, so it is the default value 0.
 */
namespace Dataglot
{
    public enum DbBrand
    {
        None,
        MsSql2000,
        MsSql2005,
        SQLite,
        MySql,
        MsAccess,
        SqlCompact35,
        SqlCompact4,
        OracleOracle,
        MsOracle,
        Odbc,
        OleDb
    }
}
