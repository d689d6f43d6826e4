/*
 * Static logging front end over one TraceSource named "Dataglot.App", whose switch and listeners
 * are read from application configuration. Most methods check the switch for their level before
 * doing any work. The Func<string> overloads build their message only when that level is enabled,
 * so string concatenation is skipped otherwise. Warnings, errors and verbose messages carry the
 * current managed thread id as event id; Info messages go through TraceInformation without it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Dataglot.Utils
{
    public static class TraceApp
    {
        static readonly TraceSource trace = new TraceSource("Dataglot.App");

        //INFO

        public static void Info(Func<string> messageMaker)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Information))
            {
                // The delegate runs only here, after the level check has passed.
                trace.TraceInformation(messageMaker());
            }
        }

        //INFO

        public static void Info(string message)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Information))
            {
                trace.TraceInformation(message);
            }
        }

        //INFO (passthru to traceinfo)

        public static void Info(string message, params object[] args)
        {
            // message is a composite format string, e.g. "Row {0}" with args 5 gives "Row 5".
            if (trace.Switch.ShouldTrace(TraceEventType.Information))
            {
                trace.TraceInformation(message, args);
            }
        }


        //warnings
        public static void Warn(Func<string> messageMaker)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Warning))
            {
                TraceTypeWithId(TraceEventType.Warning, messageMaker());
            }
        }

        public static void Warn(string message)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Warning))
            {
                TraceTypeWithId(TraceEventType.Warning, message);
            }
        }

        public static void Warn(string message, params object[] args)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Warning))
            {
                TraceTypeWithIdAndArgs(TraceEventType.Warning, message, args);
            }
        }

        // errors

        public static void Error(Func<string> messageMaker)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Error))
            {
                TraceTypeWithId(TraceEventType.Error, messageMaker());
            }
        }

        public static void Error(string message)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Error))
            {
                TraceTypeWithId(TraceEventType.Error, message);
            }
        }


        public static void Error(string message, params object[] args)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Error))
            {
                TraceTypeWithIdAndArgs(TraceEventType.Error, message, args);
            }
        }


        // verbose

        public static void Verbose(string message)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                TraceTypeWithId(TraceEventType.Verbose, message);
            }
        }

        public static void Verbose(Func<string> messageMaker)
        {
            if (trace.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                TraceTypeWithId(TraceEventType.Verbose, messageMaker());
            }
        }

        /// <summary>
        /// No switch check here; TraceSource.TraceEvent applies the switch itself.
        /// </summary>
        public static void Verbose(string message, params object[] args)
        {
            TraceTypeWithIdAndArgs(TraceEventType.Verbose, message, args);
        }

        //supporting methods

        static void TraceTypeWithId(TraceEventType type, string message)
        {
            // The thread id as event id lets messages from concurrent threads be told apart in the
            // output.
            int id = Thread.CurrentThread.ManagedThreadId;
            trace.TraceEvent(type, id, message);
        }

        static void TraceTypeWithIdAndArgs(TraceEventType type, string message, params object[] args)
        {
            int id = Thread.CurrentThread.ManagedThreadId;
            trace.TraceEvent(type, id, message, args);
        }
    }
}
