/*
 * Subscribes to the global logger on construction and relays messages at or above its own level to
 * LogEvent handlers. When a synchronizing context is given, the relay runs on that context's
 * thread. The constructor registers the delegate and requests the provider's level under a token,
 * which makes the logger treat that level as wanted. Changing LogLevel updates the request, and
 * Dispose removes both the delegate and the request, so messages stop arriving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BasicCard.Logging
{
    /// <summary>
    /// Event Provider for real time application debugging and monitoring.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If you need to receive log messages to debug or monitor your application,
    /// you can do that by creating an instance of this class, subscribe to 
    /// its LogEvent, and set the LogLevel of this class to have the correct 
    /// message reported. Once these are set, you will begin to receive events 
    /// via your event handler for the LogEvent event.
    /// </para>
    /// </remarks>
    public sealed class LogEventProvider : IDisposable {

        private ISynchronizeInvoke invokeContext ;
		private BasicCardLogger.LogDelegate logDelegate;
        private List<EventHandler<LoggingEventArgs>> logEvents = new List<EventHandler<LoggingEventArgs>>();
		/// <summary>
		/// Severe is also the level requested from the logger in the constructor, and it stays in
		/// force until LogLevel is set.
		/// </summary>
		private BasicCardLogLevel level = BasicCardLogLevel.Severe;
		private bool disposed;
		private object disposeSync = new object ();
		/// <summary>
		/// -1 marks that no token is held; real tokens start at 1.
		/// </summary>
		private int logLevelToken = -1;

        /// <summary>
        /// Initializes a new instance of the LogEventProvider class.
        /// </summary>
        /// <param name="invokeContext">A synchronization context.</param>
        public LogEventProvider(ISynchronizeInvoke invokeContext) {
			this.invokeContext = invokeContext;
            // The same delegate instance is used for subscribing, unsubscribing and marshalling,
            // so the removal in Dispose finds it.
            this.logDelegate = new BasicCardLogger.LogDelegate(Log);
            BasicCardLogger.Instance.LogEvents += this.logDelegate;
			logLevelToken = BasicCardLogger.Instance.RequestLogLevel (LogLevel);
        }

		/// <summary>
		/// Detaches this provider from the global logger.
		/// </summary>
		public void Dispose () {
			lock (disposeSync) {
				// A second Dispose returns here, so the logger request is removed only once.
				if (disposed) {
					return;
				}
				BasicCardLogger.Instance.LogEvents -= this.logDelegate;
				if (-1 != logLevelToken) {
					BasicCardLogger.Instance.RemoveRequestLogLevel (logLevelToken);
				}
				disposed = true;
			}
		}


        /// <summary>
        /// Gets or sets the LogLevel for this connection.
        /// </summary>
        /// <remarks>
        /// <para>
        /// You can use it to set up the verbosity of the messages that you wish 
        /// to receive from this provider.
        /// </para>
        /// <para>
        /// The LogLevel property is a setting for the event provider that you 
        /// can set based on the verbosity that you want to receive.
        /// Messages below this level are not passed to the LogEvent handlers.
        /// </para>
        /// </remarks>
        public BasicCardLogLevel LogLevel {
            get { return level; }
			set { 
				lock (disposeSync) {
					level = value;
					// Replaces this provider's request, and the logger then recomputes its lowest
					// wanted level.
					if (!disposed) {
						BasicCardLogger.Instance.ChangeRequestLogLevel (logLevelToken, value);
					}
				}
			}
        }

        /// <summary>
        /// The event raised when a message is available for logging.
        /// </summary>
        public event EventHandler<LoggingEventArgs> LogEvent {
			add {
				lock (logEvents) {
					logEvents.Add (value);
				}
			}
			remove {
				lock (logEvents) {
					logEvents.Remove (value);
				}
			}
		}

        private void Log(BasicCardLogLevel level, String format, Object[] args) {
            if (level >= this.level) {
                // Marshals the same call onto the context's thread. There InvokeRequired is false,
                // so the else branch does the dispatch, and Invoke blocks the logging thread until
                // it finishes.
                if (invokeContext != null && invokeContext.InvokeRequired) {
                    invokeContext.Invoke(logDelegate, new Object[] { level, format, args });
				}
				else {
                    var e = new LoggingEventArgs(level, format, args);
					EventHandler<LoggingEventArgs>[] invokes = null;
                    lock (logEvents) {
                        // Handlers are copied under the lock and called outside it. Each call is
                        // wrapped, so one throwing handler does not stop the rest.
                        invokes = logEvents.ToArray();
                    }
					foreach (EventHandler<LoggingEventArgs> eh in invokes) {
						try {
							eh (this, e);
						} 
						catch (Exception) 
						{// catch silently
					}
					}
				}
			}
		}
	}
}
