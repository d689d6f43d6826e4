using System;
using System.Diagnostics;

namespace Dataglot.PrettyPrint
{
	/// <summary>
	/// Starts timing at construction, stops on Dispose and traces the elapsed time there.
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
			Utils.TraceApp.Verbose(() => "Elapsed time : " + watch.ElapsedMilliseconds + " ms");
		}
	}
}
