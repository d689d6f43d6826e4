/*
 * Runs a script as separate statements, one after another, on a single ParameterlessCommand and
 * its one connection. The text is split only at ";\r\n", so "A;\r\nB;\r\n" runs A then B and drops
 * the empty piece at the end. Statements separated by ";\n" alone stay joined.
 */
using System;

namespace Dataglot.CrossDb
{
    public class GenericBatch
    {
        DataFactory factory;

        private readonly Utils.TraceSql trace = new Utils.TraceSql();

        public GenericBatch(DataFactory targetFactory)
        {
            this.factory = targetFactory;
        }

        public void ExecuteBatch(string batch)
        {
            string[] commands = batch.Split(new string[] {";\r\n"}, StringSplitOptions.RemoveEmptyEntries);

            using (ParameterlessCommand cmd = new ParameterlessCommand(this.factory))
            {
                foreach (var command in commands)
                {
                    trace.Source.TraceInformation("Creating index with command : " + command);
                    cmd.Execute(command);
                }
            }
        }

    }
}
