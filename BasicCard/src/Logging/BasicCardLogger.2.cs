/*
 * Provides one process-wide logger that forwards formatted messages to a Trace object. When the
 * logger is created, it takes the trace level and an optional output file from
 * Properties.Instance. All Log overloads funnel into the params-array version, which hands the
 * level, format and arguments to DoTrace.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;

using QuateDex.Util;

namespace BasicCard.Logging
{
	[CLSCompliant(true)]
	public class BasicCardLogger
	{
		private Trace tracer;

		/// <summary>
		/// Private, so the static field holds the only instance. It runs during type
		/// initialization, so an exception from File.Open here surfaces as a
		/// TypeInitializationException on first use of Instance.
		/// </summary>
		private BasicCardLogger() 
		{
			tracer = new Trace();

			Level = Properties.Instance.LogLevel;


			string logfile = Properties.Instance.LogFile;

			if (logfile != null) {
				// Append leaves existing content in place and writes after the end of the
				// file; FileShare.ReadWrite lets other processes read or write it while it is
				// open.
				Stream outf = File.Open(logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				tracer.Stream = outf;
			}
		}

		public static BasicCardLogger Instance
		{
			get 
			{
				return logger;
			}
		}

		public BasicCardLogLevel Level 
		{
			get 
			{
				return (BasicCardLogLevel)tracer.TraceLevel;
			}
			set 
			{
				tracer.TraceLevel = (int)value;
			}
		}

        /// <summary>
        /// The fixed-arity overloads only pack their arguments into an array and call the params
        /// version.
        /// </summary>
        public void Log(BasicCardLogLevel level, string format)
        {
            Log(level, format, new object [0]);
        }

        public void Log(BasicCardLogLevel level, string format, object arg0)
        {
            Log(level, format, new object[] {arg0});
        }

        public void Log(BasicCardLogLevel level, string format, object arg0, object arg1)
        {
            Log(level, format, new object[] { arg0, arg1 });
        }

        public void Log(BasicCardLogLevel level, string format, object arg0, object arg1, object arg2)
        {
            Log(level, format, new object[] { arg0, arg1, arg2 });
        }

        public void Log(BasicCardLogLevel level, string format, object arg0, object arg1, object arg2, object arg3)
        {
            Log(level, format, new object[] { arg0, arg1, arg2, arg3 });
        }

		public void Log(BasicCardLogLevel level, string format, params object [] args) 
		{
			tracer.DoTrace((int)level, format, args);
		}

		public void LogException(string sourceClass, string sourceMethod, Exception e)
		{
			// The placeholders are numbered out of order: {2} is the exception message, {0} the
			// class and {1} the method.
			Log(BasicCardLogLevel.Finer, "Exception \"{2}\" in class {0} method {1}",
				sourceClass, sourceMethod, e.Message);
		}

		private static BasicCardLogger logger = new BasicCardLogger();
	}
}
