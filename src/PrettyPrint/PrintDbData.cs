using System.Text;
using System.Data;

namespace Dataglot.PrettyPrint
{
    public class PrintDbData
    {

        /// <summary>
        /// Writes nothing to the builder.
        /// </summary>
        public void DataSet(DataSet set, StringBuilder sb)
        {
        }
    }
}
