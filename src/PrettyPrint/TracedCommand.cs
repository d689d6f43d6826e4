/*
 * Declares an internal class that has no members.
 */
using System.Data.SqlClient;
using System.Data.Common;

namespace Dataglot.PrettyPrint
{
    class TracedCommand
    {

    }
}
