using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;

using BasicCard.Logging;
using QuateDex.Util;

namespace BasicCard {
    /// <summary>
    /// <para>This class allows configuration of the setting for basic card
    /// library by the use of a property file.</para>
    /// </summary>
    [CLSCompliant(true)]
    public class Properties : QuateDex.Util.Properties
    {
        private Properties() : base() {
            string propFilename = "basiccard.properties";
            string[] path;
            
            // Attempt to find property file in a number of diferent
            // locations.
            //
            // On the .Net Compact Framework, just look in the same path
            // as this assembly.
            //
            // On .Net try the same path, then in the common application
            // data path, then in the per-user application data path.
            
            Assembly thisAssembly = Assembly.GetExecutingAssembly(); 
            // Builds the candidate path from the assembly's code base location.
            // The file name is then stripped to leave the directory.
            string codeBase = thisAssembly.GetName(false).CodeBase;
            string assemblyPath = SysInfo.IsCompactFramework ? codeBase : new Uri(codeBase).LocalPath;
            string thisFile = Path.GetFileName(assemblyPath);
            int    prefixLen = assemblyPath.LastIndexOf(thisFile);
            string thisPath = assemblyPath.Substring(0, prefixLen) + propFilename;
            // On the compact framework only the assembly directory is searched. Elsewhere the
            // search order is that directory, then common application data, then per-user
            // application data, and the first existing file wins.
            if (SysInfo.IsCompactFramework) {
                path = new string[1];
                path[0] = thisPath;
            } else {
                path = new string[3];
                path[0] = thisPath;
                path[1] = Path.Combine(GetCommonApplicationDataDir(), propFilename);
                path[2] = Path.Combine(GetApplicationDataDir(), propFilename);
            }
            for (int i=0; i<path.Length; i++) {
                try {
                    // A SecurityException on one location just moves on to the next, so restricted
                    // callers still get defaults.
                    if (File.Exists(path[i])) {
                        // The setter loads the file and throws on read or parse errors. A file
                        // that cannot be read is skipped like a refused one.
                        PropertyFile = path[i];
                        break;
                    }
                } catch (SecurityException) {
                    // Not allowed to try reading files
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            
            // When no file exists, the first candidate is remembered as the file name but nothing
            // is loaded, so every getter returns its default.
            if (propertyFile == null) {
                propertyFile = path[0];
            }
        }

        // A static well known properties instance.
        private static Properties prop = new Properties();

        /// <summary>
        /// <para>The singleton instance of the Properties class for this 
        /// process.</para>
        /// </summary>
        public static Properties Instance {
            get {
                return prop;
            }
        }

        /// <summary>
        /// <para>get and set the name of the properties file to use.</para>
        /// </summary>
        public string PropertyFile {
            get {
                return propertyFile;
            }
            set {
                // The name is cleared and the properties emptied before opening. If the open or
                // Load throws, the object is left empty with an empty file name, not with the old
                // settings.
                propertyFile = "";
                this.Clear();
                // The stream is closed once loading is done.
                using (Stream readStream = File.OpenRead(value)) {
                    this.Load(readStream);
                }
                propertyFile = value;
            }
        }

        /// <summary>
        /// <para>get the logging level. This controls the verbosity of
        /// of logging output.</para>
        /// </summary>
        public BasicCardLogLevel LogLevel {
            get {
                // The default Int32.MaxValue equals BasicCardLogLevel.Off, so logging is off
                // unless the file sets a level. This value is parsed with the current culture,
                // unlike the other numeric settings.
                string str = GetProperty("LogLevel", Int32.MaxValue.ToString());
                return (BasicCardLogLevel)Int32.Parse(str);
            }
        }

        /// <summary>
        /// <para>get the destination for log output. This will either be the
        /// name of a file to write logging output to, or it will be an empty
        /// string or the value 'console' to indicate that logging should go to
        /// the console.</para>
        /// </summary>
        public string LogFile {
            get {
                // Null means the key is absent. Callers must tell null apart from an empty string
                // or "console".
                return GetProperty("LogFile", (string)null);
            }
        }
        /// <summary>
        /// <para>get an array of strings naming additional serial port
        /// card readers.</para>
        /// </summary>
        public string[] SerialReaders {
            get {
                string str = GetProperty("SerialReaders", "");
                // An absent key gives an empty string, which Split turns into one empty element,
                // not an empty array.
                return str.Split(splitChars);
            }
        }

        /// <summary>
        /// <para>get the maximum wait time in milliseconds to wait for a 
        /// response to the attempt to connect with a serial port card
        /// reader.</para>
        /// </summary>
        public int SerialReaderTimeout {
            get {
                string str = GetProperty("SerialReaderTimeout", "5000"); // 5 seconds
                // Invariant culture, so the parse does not depend on the machine locale. A
                // non-numeric value throws FormatException.
                return Int32.Parse(str, culture);
            }
        }

        /// <summary>
        /// <para>get the polling interval for card observation in ticks.</para>
        /// </summary>
        public TimeSpan CardPollingInterval {
            get {
                string str = GetProperty("CardPollingInterval", "500"); // 0.5 seconds
                int msec = Int32.Parse(str, culture);
                // The setting is in milliseconds and one tick is 100 ns, so there are 10000 ticks
                // per ms. The default 500 gives 5,000,000 ticks, which is 0.5 s.
                return new TimeSpan(10000L * msec);
            }
        }
        
        /// <summary>
        /// <para>get an indication of whether polling threads should interact
        /// with the .Net Thread system any more frequently than is necessary.
        /// </para>
        /// </summary>
        public bool CardPollingIdle {
            get {
                // Read from the key CardPollingPriority, not from a key matching the property
                // name. Any nonzero value counts as true.
                string str = GetProperty("CardPollingPriority", "1");
                return !(Int32.Parse(str, culture) == 0);
            }
        }

        /// <summary>
        /// <para>get a list of class names of classes implementing the
        /// .Net ICardReaderFactory interface.</para>
        /// </summary>
        public string[] ReaderFactories {
            get {
                // Multiple factory type names are separated by ';'.
                string str = GetProperty("ReaderFactories", "BasicCard.Terminals.Pcsc.PcscReaderFactory");
                return str.Split(splitChars);
            }
        }
        
        string GetCommonApplicationDataDir () {
            return Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
        }

        string GetApplicationDataDir () {
            return Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
        }
        
        private static CultureInfo culture = CultureInfo.InvariantCulture;

        private string propertyFile = null;
        private char[] splitChars = new char[] {';'};
    }
}
