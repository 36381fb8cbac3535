/*
 * Carries a log message to LogEvent handlers in both raw and formatted form. The level, capture
 * time, format string and arguments are fixed at construction. The formatted text is built on the
 * first read of Message and then cached for every later read.
 */
using System;

namespace BasicCard.Logging 
{
	/// <summary>
	/// LoggingEventArgs is the EventArgs that you will receive when you subscribe 
	/// to the LogEventProvider event and set your logLevel to the 
	/// verbosity of the messages that you wish to receive.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The LoggingEventArgs object that you receive will provide information
	/// that is useful for debugging, so that you can evaluate information that
	/// might be relevant to resolving a problem.
	/// </para>
	/// <para>
	/// The message included in this class may be retrieved 2 different ways.
	/// Firstly, the message can retrieved in raw format, along with the
	/// format string, and the arguments, so that you can interpret the
	/// message in different ways, without using all of the formatting resourses
	/// each time you need to reserialize the message.
	/// </para>
	/// <para>
	/// Alternatively you can get a formatted string from the Message property,
	/// which is generated on first use and then kept.
	/// </para>
	/// </remarks>
	public class LoggingEventArgs : EventArgs {
        private BasicCardLogLevel level;
        private String format;
		private Object[] arguments;
		private String message;
		/// <summary>
		/// Guards the lazy formatting so that concurrent readers format the message at most once.
		/// </summary>
		object sync = new object();
        DateTime logtime;

        /// <summary>
		/// Initializes a new instance of the LoggingEventArgs class.
		/// </summary>
		/// <param name="level">Level of the message.</param>
		/// <param name="format">Message format string.</param>
		/// <param name="arguments">List of the message arguments.</param>
		public LoggingEventArgs (BasicCardLogLevel level, String format, Object[] arguments) {
            // Local clock time taken when this instance is constructed.
            this.logtime = DateTime.Now;
			this.level = level;
			this.format = format;
			this.arguments = arguments;
		}

        /// <summary>
        /// Gets the verbosity level of this message.
        /// </summary>
        public BasicCardLogLevel Level {
            get { return level; }
        }

        /// <summary>
        /// Gets the time (DateTime) at wich this message was logged.
        /// </summary>
		public DateTime Time {
            get { return logtime; }
        }

        /// <summary>
        /// Gets the format string for this message.
        /// </summary>
		public String MessageFormatString {
			get { return format; }
		}

        /// <summary>
        /// Gets the arguments for this message.
        /// </summary>
		public Object[] MessageArguments {
			// Returns the array itself. One instance is shared by all handlers of an event, so a
			// change one handler makes to the array is seen by the others.
			get { return arguments; }
		}

        /// <summary>
        /// Gets the formatted string message.
        /// </summary>
		public String Message {
			get {
				lock (sync) {
                    if (this.message == null) {
                        try {
                            // A format that references {2} with only two arguments throws
                            // FormatException and takes the fallback below. A null format throws
                            // ArgumentNullException and is handled the same way.
                            message = String.Format(format, arguments);
						}
						catch (Exception e) {
                            // The fallback text is cached as well, so a failing format is
                            // attempted only once per instance.
                            message = String.Format("Format message \"{0}\"failed with: {1}", format, e.Message);
                        }
                    }
				    return message;
				}
			}
		}
	}
}
