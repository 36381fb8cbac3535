using System;

namespace BasicCard.Logging {

    /// <summary>
    /// <para>Logging levels for types of log messages supported by this
    /// library's logging facility.
    /// </para>
    /// <para>Messages which are logged with a level which is lower than
    /// this value will not be logged.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public enum BasicCardLogLevel {

        /// <summary>Don't log any messages</summary>
        Off = Int32.MaxValue,

        /// <summary>Critical program error level</summary>
        Severe = 1000,

        /// <summary>Warnings of undesired program features</summary>
        Warning = 900,

        /// <summary>General Info messages - like connect, disconnect, and so on
        /// </summary>
        Info = 800,

        /// <summary>Log Configuration Settings</summary>
        Config = 700,

        /// <summary>Log Reader Structured Status Messages</summary>
        Reader = 600,
	
        /// <summary>Log details of uncommon card operations</summary>
        Fine = 500,

        /// <summary>Log timers and other performance details</summary>
        Finer = 400,

        /// <summary>Log event level trace messages</summary>
        Finest = 300,

        /// <summary>Log all messages</summary>
        All = Int32.MinValue,
    }
}
