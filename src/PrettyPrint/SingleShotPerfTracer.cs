using System;
using System.Diagnostics;

namespace Dataglot.PrettyPrint
{
	/// <summary>
	/// Starts timing at construction and stops on Dispose; the elapsed time is never read or
	/// reported.
	/// </summary>
	public class SingleShotPerfTracer : IDisposable
	{
		readonly Stopwatch watch;

		public SingleShotPerfTracer()
		{
			watch = new Stopwatch();
			watch.Start();
		}

		public void Dispose()
		{
			watch.Stop();
		}
	}
}
