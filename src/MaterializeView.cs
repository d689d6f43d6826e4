/*
 * Declares a public class that has no members.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace Dataglot
{
    public class MaterializeView
    {

    }
}
