/*
 * Loads the library's settings from a single properties file and exposes each setting as a typed,
 * read-only property. The static instance is built when the class is first used. Its constructor
 * searches an OS-dependent list of locations and loads the first existing file through the
 * PropertyFile setter, which callers can also use later to switch files. Every getter reads the
 * currently loaded values through the inherited GetProperty with a built-in default. Numbers,
 * enumerations and semicolon-separated lists are parsed again on each read, so a new PropertyFile
 * is seen by the next read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using BasicCard.Logging;
using QuateDex.Util;
using QuateDex.Mono;

namespace BasicCard
{
    /// <summary>
    /// Access to properties for BasicCard.
    /// Not thread-safe at the moment.
    /// </summary>
    [CLSCompliant(true)]
    public class Properties : QuateDex.Util.Properties
    {
        //The static class instance
        private static Properties prop = new Properties();

        /// <summary>
        /// Invariant culture for the numeric parses that pass it, so a value such as "5000" reads
        /// the same under any regional setting.
        /// </summary>
        private static CultureInfo culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Path of the loaded file. It is empty while the setter is loading or after a load failed,
        /// and it may name a file that does not exist when the constructor found none.
        /// </summary>
        private string propertyFile;

        private String GetCommonApplicationDataDir()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        private String GetApplicationDataDir()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Only PlatformID.Unix yields true; every other platform ID, or any exception while
        /// reading the OS version, yields false and selects one of the Windows search orders.
        /// </summary>
        bool IsUnixOs
        {
            get
            {
                try
                {
                    OperatingSystem osInfo = Environment.OSVersion;
                    PlatformID id = osInfo.Platform;
                    switch (id)
                    {
                        case PlatformID.Unix:
                            return true;
                        default:
                            return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /**
         * Character separating single values in property 
         * values with multiple
         * values, e.g. SerialReaders
         */
        private char[] splitChars = new char[] { ';'};

        ///Private constructor
        private Properties()
        {          
            String[] triedFiles;

            //the next tried property file
            int i;

            const string propKey = "basiccard.properties";

            
            //Get the path of the executable-file from the assembly
            //This is particulary useful when using OOSchuttle
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // Gets the path and file name of the currently executing assembly
            Uri u = new Uri(executingAssembly.CodeBase);
            // Resolving the file name against the assembly's code base replaces its last segment,
            // so .../app/BasicCard.dll becomes .../app/basiccard.properties; a code base that is
            // not a file leaves the first candidate null.
            Uri u2 = new Uri(u, propKey);
            String currentPathPropertyFile = null;
            if (u2.IsFile)
            {
                currentPathPropertyFile = u2.LocalPath;
            }


            // determine possible property files in an OS-dependent
            // order
            if (IsUnixOs)
            {
                // Candidates are tried in array order: next to the assembly, then /etc, then the
                // user's application data folder.
                triedFiles = new String[] { currentPathPropertyFile, 
                    Path.Combine("/etc/", propKey),
                    Path.Combine(GetApplicationDataDir(), propKey) };
            }
            else if (SysInfo.IsCompactFramework)
            {
                // On Windows Mobile, application data dir is the
                // same as the executable dir. Thus, we need none
                // specific directory for it.
                triedFiles = new String[] { currentPathPropertyFile};
            }
            else
            {
                // on "normal" Windows scenario
                triedFiles = new String[] { currentPathPropertyFile, 
                    Path.Combine(GetCommonApplicationDataDir(), propKey),
                    Path.Combine(GetApplicationDataDir(), propKey) };                
            }

            // A candidate that is null, missing, refused with a SecurityException or unreadable is skipped;
            // the first existing one is loaded through the PropertyFile setter and ends the
            // search.
            for (i = 0; i < triedFiles.Length; i++)
            {
                try
                {
                    if (triedFiles[i] != null)
                    {
                        if (File.Exists(triedFiles[i]))
                        {
                            PropertyFile = triedFiles[i];
                            break;
                        }                        
                    }
                }
                catch (SecurityException)
                {
                    // Just try the other files
                }
                catch (IOException)
                {
                    // Just try the other files
                }
                catch (UnauthorizedAccessException)
                {
                    // Just try the other files
                }
            }


            // If no file has been found, set it to the
            // first location
            if (propertyFile == null)
            {
                // With no file found nothing is loaded, so every getter returns its default;
                // PropertyFile still reports the first candidate, which is null when the code base
                // is not a file.
                propertyFile = triedFiles[0];                                
            }
        }

        ///Get the only instance of Properties
        public static Properties Instance
        {
            get
            {
                return prop;
            }
        }

        /// <summary>
        /// Setting a path replaces all loaded values with that file's contents.
        /// </summary>
        public String PropertyFile
        {
            get
            {
                return propertyFile;
            }
            set 
            {
                // Cleared first so that, if opening or loading throws, PropertyFile reads as empty
                // and no values from the previous file remain.
                propertyFile = "";
                Clear(); // Remove all previously loaded property- values
                
                using (FileStream fs = File.OpenRead(value))
                {
                    Load(fs);
                }

                propertyFile = value;//Only set if no exception has occured

            }
        }

        /**
        * LogLevel of root logger
        */
        public BasicCardLogLevel LogLevel
        {
            get
            {
                // An absent key gives int.MaxValue, which is cast directly to BasicCardLogLevel;
                // an enum cast does not check that the number is a defined member.
                String logLevel = GetProperty("LogLevel", int.MaxValue.ToString());
                return (BasicCardLogLevel)
                    (int.Parse(logLevel));
            }
        }

        /**
         * Name of log file
         * 
         * Neccessary information for check of logging to a
         * log file
         */
        public String LogFile
        {
            get
            {
                // Null when the key is absent.
                return GetProperty("LogFile", (string)null);
            }
        }


        /**
           * Switch to enable logging to UNIX syslog. Default is 0 (false)
           */
        public bool MonoSyslog
        {
            get
            {
                String monoSysLog = GetProperty("MonoSysLog", "0");
                // Any nonzero integer enables syslog, e.g. "2" gives true; a non-numeric value
                // makes int.Parse throw from the getter.
                return (0 != int.Parse(monoSysLog, culture));
            }
        }

        /**
          * Identifier to be used for the log ( only available for Mono, Linux)
          */
        public String MonoSysLogIdent
        {
            get
            {
                return GetProperty("MonoSysLogIdent", "BasicCard Log");
            }
        }

        /**
          * SysLog facility to be used for the log ( only available for Mono, Linux)
          */
        public MonoNativeMapper.SyslogFacility MonoSysLogFacility
        {
            get
            {
                String logFacilityStr = GetProperty("MonoSysLogFacility", 
                    "LOG_USER");
                MonoNativeMapper.SyslogFacility fac;
                try
                {
                    // Names match case-insensitively, so "log_user" parses; an unknown name falls
                    // back to LOG_USER.
                    if (!Enum.TryParse<MonoNativeMapper.SyslogFacility>(logFacilityStr, 
                        true, out fac))
                    {
                        fac = MonoNativeMapper.SyslogFacility.LOG_USER;
                    }
                }
                catch (Exception)
                {
                    fac = MonoNativeMapper.SyslogFacility.LOG_USER;
                }

                return fac;
            }
        }

        /**
        *The list of smartcard-readers to be tried for basic card
        *access. Separate the single readers by semicolon. 
        **/
        public String[] SerialReaders
        {
            get
            {
                // With the key absent, the empty default splits into one empty string, so callers
                // get a one-element array rather than an empty one.
                String result = GetProperty("SerialReaders", "");
                return (result.Split(splitChars));
            }
        }


        /**
        *The list of com-ports to probe for attached serial
        *smartcard-readers. Separate the single readers by semicolon. 
        **/
        public int[] SerialPorts
        {
            get
            {
                // The key is SerialPort, singular. Each entry is parsed separately and a bad one
                // becomes -1, e.g. "1;x;3" gives [1, -1, 3]; the default gives [1, 2, 3, 4].
                String ports = GetProperty("SerialPort", "1;2;3;4");
                String[] portsS = ports.Split(splitChars);
                int[] retValue = new int[portsS.Length];
                for (int i = 0; i < retValue.Length; i++)
                {
                    try
                    {
                        retValue[i] = int.Parse(portsS[i]);
                    }
                    catch (Exception)
                    {
                        retValue[i] = -1;
                    }
                }
                return (retValue);
            }
        }


        /**
         * Timeout (in milli seconds) to be used for a serial reader
         * 
         * Note that old serial readers do not explicitly send
         * an ATR. They send their ATR after some time. Hence
         * the timeout has to be relatively large.
         * 
         * Default: 5000 ms
         */
        public int SerialReaderTimeout
        {
            get
            {
                // Parsed on every read; a non-numeric value throws from the getter.
                String timeout = GetProperty("SerialReaderTimeout", "5000");
                return int.Parse(timeout, culture);
            }
        }

        /// <summary>
        /// Interval between card polls, configured in milliseconds with a default of 500.
        /// </summary>
        public TimeSpan CardPollingInterval
        {
            get
            {
                String pollInterval = GetProperty("CardPollingInterval", "500");
                int pollIntervalMs = int.Parse(pollInterval, culture);
                // The cast to long before multiplying keeps large millisecond values from
                // overflowing int: 500 ms times 10,000 ticks per millisecond gives 5,000,000
                // ticks.
                return (new TimeSpan((long)pollIntervalMs * TimeSpan.TicksPerMillisecond));
            }
        }


        /// <summary>
        /// Read from the CardPollingPriority key; any nonzero value, including the default 1, gives
        /// true.
        /// </summary>
        public bool CardPollingIdle
        {
            get
            {
                String pollInterval = GetProperty("CardPollingPriority", "1");
                return (0 != int.Parse(pollInterval, culture));
            }
        }

        /**
         * Get list of readers to check for readers
         */
        public String[] ReaderFactories
        {
            get
            {
                // Defaults to a single PC/SC factory type name; entries are split on semicolons
                // and kept in the order given.
                string result = GetProperty("ReaderFactories", "BasicCard.Terminals.Pcsc.PcscReaderFactory");
                return (result.Split(splitChars));
            }
        }

        /**
                * The flag to detect a new PC-SC Reader plugged in
                */
        public bool PcscDetectNewReaderPluggedIn
        {
            get
            {
                // The default 1 enables detection and 0 disables it; any other nonzero number also
                // enables it.
                String pollInterval = GetProperty("PcscDetectNewReaderPluggedIn", "1");
                return (0 != int.Parse(pollInterval, culture));
            }
        }
    }
}
