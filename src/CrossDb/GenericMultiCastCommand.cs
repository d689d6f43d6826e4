/*
 * Its one constructor accepts a map of provider factories and keeps nothing.
 */
using System.Data.Common;
using System.Collections.Generic;

namespace Dataglot.CrossDb
{
	public class GenericMultiCastCommand
	{
		public GenericMultiCastCommand(Dictionary<string, DbProviderFactory> factories)
		{
		}
	}
}
