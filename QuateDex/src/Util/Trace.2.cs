/*
 * Formats trace messages to standard error, or to an assigned stream, skipping those below the
 * level threshold. Each fixed-arity overload packs its arguments into an array for the params
 * overload, which filters and then writes under a lock.
 */
using System;
using System.IO;

namespace QuateDex.Util
{
	public class Trace
	{
		int traceLevel;
		StreamWriter writer;
		bool withDateTime=true;
	
		public Trace()
		{
			// Starting at int.MaxValue means only level int.MaxValue passes until TraceLevel is
			// lowered; for example, level 5 is dropped.
			traceLevel=int.MaxValue;
			writer=null;
		}

		public int TraceLevel
		{
			get
			{
				return traceLevel;
			}
			set
			{
				traceLevel=value;
			}
		}

		public bool WithDateTime
		{
			get
			{
				return withDateTime;
			}
			set
			{
				withDateTime=value;
			}
		}

		public Stream Stream
		{
			get
			{
				if(writer == null) {
					return null;
				}
				else {
				  return writer.BaseStream;
				}
			}
			set
			{
				// The getter returns this writer's BaseStream, so it reports the stream that was
				// assigned last.
				writer=new StreamWriter(value);
			}
		}

		public void DoTrace(int level, string format)
		{
			object[] args=new object[]{};
		  DoTrace(level, format, args);
		}

		public void DoTrace(int level, string format, object arg0)
		{
			object[] args=new object[]{arg0};
		  DoTrace(level, format, args);
		}

		public void DoTrace(int level, string format, object arg0, object arg1)
		{
			object[] args=new object[]{arg0, arg1};
		  DoTrace(level, format, args);
		}

		public void DoTrace(int level, string format, object arg0, object arg1, 
										 object arg2)
		{
			object[] args=new object[]{arg0, arg1, arg2};
		  DoTrace(level, format, args);
		}

		public void DoTrace(int level, string format, object arg0, object arg1, 
										  object arg2, object arg3)
		{
			object[] args=new object[]{arg0, arg1, arg2, arg3};
		  DoTrace(level, format, args);
		}

	  public void DoTrace(int level, string format, params object[] args)
		{
			// Filtered calls return before taking the lock.
			if(level < traceLevel) return;
			lock(this) {
				if(writer == null) {
					// The timestamp is written only when WithDateTime is true.
					if(withDateTime) Console.Error.Write("{0} : ", DateTime.Now);
					Console.Error.WriteLine(format, args);
				}
				else {
					if(withDateTime) writer.Write("{0} : ", DateTime.Now);
					writer.WriteLine(format, args);
					// Flushing after every message keeps the stream's contents current even if the
					// writer is never closed.
					writer.Flush();
				}
			}
		}
	}
}
