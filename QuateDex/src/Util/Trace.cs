/*
 * A leveled trace log, locked per instance. Each message goes to syslog through MonoNativeMapper
 * once ActivateMonoSyslog has succeeded, or to standard error when no stream is set, and also to
 * the stream whenever one is set. The fixed-argument DoTrace overloads only pack their arguments
 * for the params overload, which filters by level, formats the message and writes it, swallowing
 * any error.
 */
namespace QuateDex.Util {
	using System;
	using System.IO;

	using QuateDex.Mono;
	using MonoSyslogLevel = global::QuateDex.Mono.MonoNativeMapper.SyslogLevel;

	public class Trace {
		public delegate MonoSyslogLevel LogLevelConverter(int level);

		private int traceLevel;
		private StreamWriter writer;

		private bool useMonoSyslog;
		private LogLevelConverter monoLogLevelConverter;

		private bool withDateTime = true;

		public Trace () {
			// With the highest possible threshold, only messages at Int32.MaxValue are emitted
			// until TraceLevel is lowered.
			this.traceLevel = Int32.MaxValue;
			this.writer = null;
		}

		public bool UseMonoSyslog {
			get {
				return useMonoSyslog;
			}
		}

		public int TraceLevel {
			get {
				return traceLevel;
			}
			set {
				traceLevel = value;
			}
		}

		public bool WithDateTime {
			get {
				return withDateTime;
			}
			set {
				withDateTime = value;
			}
		}

		public bool ActivateMonoSyslog (string ident, MonoNativeMapper.SyslogOptions options, MonoNativeMapper.SyslogFacility facility, LogLevelConverter logLevelConverter) {

			if (logLevelConverter == null) {
				throw new ArgumentNullException ("logLevelConverter must not be null!");
			}

			try {
				int result = MonoNativeMapper.Instance.openlog(ident, options, facility);
				// A nonzero result from openlog, or any exception, leaves syslog off and returns
				// false.
				if (result != 0) {
					return false;
				}
				this.monoLogLevelConverter = logLevelConverter;
				this.useMonoSyslog = true;
				return true;
			}
			catch (Exception) {
				return false;
			}
		}

		public Stream Stream {
			get {
				return this.writer == null ? null : this.writer.BaseStream;
			}
			set {
				// Each assignment wraps the stream in a new StreamWriter; a null stream throws
				// ArgumentNullException.
				writer = new StreamWriter (value);
			}
		}

		public void DoTrace (int level, string format) {
			DoTrace (level, format, new object[]{ });
		}

		public void DoTrace (int level, string format, object arg0) {
			object[] args = new object[]{ arg0 };
			DoTrace (level, format, args);
		}

		public void DoTrace (int level, string format, object arg0, object arg1) {
			object[] args = new object[]{ arg0, arg1 };
			DoTrace (level, format, args);
		}

		public void DoTrace (int level, string format, object arg0, object arg1, object arg2) {
			object[] args = new object[]{ arg0, arg1, arg2 };
			DoTrace (level, format, args);
		}

		public void DoTrace (int level, string format, object arg0, object arg1, object arg2, object arg3) {
			object[] args = new object[]{ arg0, arg1, arg2, arg3 };
			DoTrace (level, format, args);
		}

		public void DoTrace (int level, string format, params object[] args) {
			// Messages at or above the threshold pass: with TraceLevel 3, level 2 is dropped and
			// level 5 is written.
			if (level >= traceLevel) {
				lock (this) {
					try {
						if (UseMonoSyslog) {
							string msg = String.Format(format, args);
							MonoNativeMapper.Instance.syslog(monoLogLevelConverter (level), msg);
						} else {
							if (writer == null) {
								// Standard error gets the timestamp, when WithDateTime is set, and
								// the message on separate lines, while the stream writer puts them
								// on one line and flushes after each message.
								if (withDateTime) System.Console.Error.WriteLine ("{0} : ", System.DateTime.Now);
								System.Console.Error.WriteLine (format, args);
							}
						}
						if (writer != null) {
							if (withDateTime) writer.Write("{0} : ", System.DateTime.Now);
							writer.WriteLine(format, args);
							writer.Flush();
						}
					}
					catch(Exception) {
					}
				}
			}
		}
	}
}
