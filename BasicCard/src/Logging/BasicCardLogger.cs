/*
 * Holds one process-wide logger, which writes each message to a Trace writer and then forwards it
 * to every registered log delegate. The private constructor reads Properties to set the trace
 * level and, optionally, a log file stream and Mono syslog output. Besides its own Level, the
 * logger keeps a table of levels that subscribers requested under integer tokens. After every
 * change to Level or to that table, the lowest of all these levels is recomputed, and LogThisLevel
 * tests a message level against it. A subscriber asking for more detail therefore widens which
 * levels LogThisLevel reports as logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuateDex.Mono;
using QuateDex.Util;

namespace BasicCard.Logging
{
	/// <summary>
    /// Provides logging functions for BasicCard classes.
	/// </summary>
    /// <remarks>
    ///<para> The main purpose of the class is to log messages from BasicCard
    /// classes.
    /// </para>
    /// <para>Log events are forwarded to subscribers by creating an instance
    /// of BasicCard.Logging.LogEventProvider.
    ///</para>
    ///<para>
	/// Messages are classified by a verbosity LogLevel parameter.
	/// Setting the LogLevel filters messages by only printing messages
	/// &gt;= the given LogLevel.
	/// </para>
    /// </remarks>
    [System.CLSCompliant(true)]
    public class BasicCardLogger {
		#region global logger instance
		/// <summary>
		/// The global logger.
		/// </summary>
		private static BasicCardLogger logger = new BasicCardLogger ();
		#endregion global logger instance

		#region Constructors
        /// <summary>
        /// Initializes logging facilities
        /// </summary>
        /// <remarks>Initializes the output stream to the file defined
        /// in class Properties.
        /// </remarks>
        private BasicCardLogger () {
            // The tracer must exist before Level is assigned, because the Level setter writes the
            // trace level into it. The requestedLogLevels dictionary the setter locks is already
            // created by its field initializer.
            tracer = new Trace ();
			Level = Properties.Instance.LogLevel;
			updateFinestRequestedLogLevel ();
            String fileName = Properties.Instance.LogFile;
            if (null != fileName) {
                // FileShare.ReadWrite lets other readers and writers open the log file while this
                // stream holds it.
                Stream output = System.IO.File.Open (fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                tracer.Stream = output;
            }
			if (Properties.Instance.MonoSyslog) {
                Int32 logOptions = (Int32)MonoNativeMapper.SyslogOptions.PID + (Int32)MonoNativeMapper.SyslogOptions.CONS;
                // Syslog priorities are produced by BasicCardLogLevelConverter, which maps each
                // numeric level to a syslog level.
                tracer.ActivateMonoSyslog(Properties.Instance.MonoSysLogIdent, (MonoNativeMapper.SyslogOptions)logOptions,
                    Properties.Instance.MonoSysLogFacility, BasicCardLogLevelConverter.LogLevelConverter);
            }
        }
		#endregion Constructors

		#region Members
        /// <summary>The logging Trace writer</summary>
        QuateDex.Util.Trace tracer;
		// For managing the individual log event consumers.
		private int nextLogLevelToken = 0;
		/// <summary>
		/// Maps each subscriber token to the level it requested. Locking this dictionary also
		/// guards changes to Level, the token counter and the cached lowest level.
		/// </summary>
		private Dictionary<int, BasicCardLogLevel> requestedLogLevels = new Dictionary<int, BasicCardLogLevel> ();
		/// <summary>
		/// Lowest of Level and all requested levels. It is cached so that LogThisLevel can read it
		/// without taking a lock.
		/// </summary>
		private BasicCardLogLevel finestRequestedLogLevel;
        #endregion Members

        /// <summary>
		/// Definition of the log event delegate.
        /// </summary>
		internal delegate void LogDelegate (BasicCardLogLevel level, String format, Object[] args);
		/// <summary>
		/// Registered delegates. The list object itself is the lock for add, remove and the copy
		/// taken in Log.
		/// </summary>
		private List<LogDelegate> logDelegates = new List<LogDelegate> ();

        internal event LogDelegate LogEvents {
			add {
				lock (logDelegates) {
					logDelegates.Add (value);
				}
			}
			remove {
				lock (logDelegates) {
					logDelegates.Remove (value);
				}
			}
		}

		/// <summary>
		/// Starts from Level and keeps any smaller requested value. For example, if Level were 900
		/// and the requests held 600 and 1000, the cached result would be 600.
		/// </summary>
		private void updateFinestRequestedLogLevel () {
			BasicCardLogLevel finestLevel;
			lock (requestedLogLevels) {
				finestLevel = Level;
				foreach (BasicCardLogLevel l in requestedLogLevels.Values) {
					if (l < finestLevel) {
						finestLevel = l;
					}
				}
				finestRequestedLogLevel = finestLevel;
			}
		}

		/// <summary>
		/// Tokens come from pre-incrementing the counter, so the first token is 1 and no token is
		/// handed out twice; 0 and negative values are never returned.
		/// </summary>
		internal int RequestLogLevel (BasicCardLogLevel level) {
			int ret;
			lock (requestedLogLevels) {
				requestedLogLevels.Add (++nextLogLevelToken, level);
				updateFinestRequestedLogLevel ();
				ret = nextLogLevelToken;
			}
			return ret;
		}

		internal void ChangeRequestLogLevel (int token, BasicCardLogLevel level) {
			lock (requestedLogLevels) {
				// The indexer setter adds the token if it is missing, rather than throwing.
				requestedLogLevels[token] = level;
				updateFinestRequestedLogLevel ();
			}
		}

		internal void RemoveRequestLogLevel (int token) {
			lock (requestedLogLevels) {
				// Removing an unknown token changes nothing but still recomputes the cached level.
				requestedLogLevels.Remove (token);
				updateFinestRequestedLogLevel ();
			}
		}

		/// <summary>
		/// Checks if the given LogLevel is \>= the currently configured level.
		/// </summary>
		/// <returns>True if the given level is logged. If it returns false,
		/// a message logged to that level will not be printed.</returns>
        public Boolean LogThisLevel(BasicCardLogLevel l) {
			// Compares against the cached lowest level, not Level alone. A level below Level
			// therefore passes when a subscriber has requested it.
			return l >= finestRequestedLogLevel;
		}

		/// <summary>
		/// Gets the global logger instance.
        /// All message are routed to this unique object. You can manage output
        /// levels.
        /// </summary>
		public static BasicCardLogger Instance {
			get { return logger; }
		}

		#region Properties
		/// <summary>
		/// Gets/sets the level (verbosity) for output.
		/// </summary>
        /// <remarks>
        /// Can be overwritten by BasicCard.Logging.LogEventProvider.LogLevel.
        /// </remarks>
		public BasicCardLogLevel Level {
			get {
                // Level is stored in the tracer as an Int32 and cast back to the enum on read.
                return (BasicCardLogLevel) tracer.TraceLevel;
			}
			set {
				// Done under the requested-levels lock so that the tracer level and the cached
				// lowest level change together.
				lock (requestedLogLevels) {
                    tracer.TraceLevel = (Int32)value;
					updateFinestRequestedLogLevel ();
				}
			}
		}
		#endregion Properties

		#region document logger
		/// <summary>
		/// Logs a message without arguments.
		/// </summary>
		/// <param name="level">The level of information.</param>
		/// <param name="format">Format string.</param>
        public void Log(BasicCardLogLevel level, String format) {
			// Each of these overloads packs its arguments into an array and calls the params
			// overload below.
			Log (level, format, new Object[0]);
		}
        /// <summary>
        /// Logs a message with one argument.
        /// </summary>
		public void Log(BasicCardLogLevel level, String format, Object arg0) {
			Log (level, format, new Object[] { arg0 });
		}
        /// <summary>
        /// Logs a message with two arguments.
        /// </summary>
		public void Log(BasicCardLogLevel level, String format, Object arg0, Object arg1) {
			Log (level, format, new Object[] { arg0, arg1 });
		}
        /// <summary>
        /// Logs a message with three arguments.
        /// </summary>
		public void Log(BasicCardLogLevel level, String format, Object arg0, Object arg1, Object arg2) {
			Log (level, format, new Object[] { arg0, arg1, arg2 });
		}
        /// <summary>
        /// Logs a message with four arguments.
        /// </summary>
		public void Log(BasicCardLogLevel level, String format, Object arg0, Object arg1, Object arg2, Object arg3) {
			Log (level, format, new Object[] { arg0, arg1, arg2, arg3 });
        }

		#endregion document logger

        /// <summary>
		/// Logging method to log a message with a particular
		/// LogLevel.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The message is dispositioned for output if \c level &gt;= the currently
        /// configured level. See <see cref="Level">the Level property.</see>.
        /// </para>
		/// <para>
		/// The message <c>format</c> is a general format string that can
		/// include the log arguments.
		/// </para>
		/// <para>For example,
		/// <code>
		/// Log(Level.FINEST, "Log example {2}+{0}={1}", new Object[] { arg0, arg0 + arg1, arg1 });
        /// </code>
		/// can be written more concise as
		/// <code>
		/// Log(Level.FINEST, "Log example {2}+{0}={1}", arg0, arg0 + arg1, arg1);
        /// </code>
		/// </para>
        /// </remarks>
		/// <param name="level">Verbosity level of <c>message</c>.</param>
		/// <param name="format">The format of the log entry.</param>
		/// <param name="args">Array of arguments to be inserted into <c>format</c>.</param>
		public void Log(BasicCardLogLevel level, String format, params Object[] args) {
            // Any exception from tracing or from a delegate is swallowed. A throw also skips every
            // delegate after the one that threw.
            try {
                // The tracer is called first with the message level. The delegates then receive
                // every message whatever its level, and they do their own filtering.
                tracer.DoTrace((Int32)level, format, args);
				LogDelegate[] invokees;
				lock (logDelegates) {
					if (logDelegates.Count > 0) {
						// Delegates are copied under the lock and invoked outside it. A delegate
						// may therefore subscribe or unsubscribe during dispatch without blocking
						// on the lock or altering this loop.
						invokees = logDelegates.ToArray ();
					} else {
						invokees = null;
					}
				}
				if (null != invokees) {
					foreach (LogDelegate log in invokees) {
						log (level, format, args);
					}
				}
            }
            catch (Exception) {
            }
        }


        /// <summary>
        /// Format exceptions according to caller.
        /// </summary>
        public  void LogException(
            String sourceClass,
            String sourceMethod,
            Exception e) {
            // Logged at Finer. Only the exception's Message is recorded, with the class and method
            // names placed into the format by position.
            Log(BasicCardLogLevel.Finer, "Exception \"{2}\" in class {0} method {1}", sourceClass, sourceMethod, e.Message);
        }
    }
}
