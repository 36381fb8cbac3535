/*
 * Exposes operating system version details read through WinSys and defines the exception raised
 * for failing smart card calls. OSVersionInfo wraps one WinSys.OsVersionInfo value and forwards
 * its fields read-only. PubSys cannot be instantiated and builds a new wrapper from
 * WinSys.Instance on every read of VersionInfo. SCardException stores the smart card error code as
 * the base exception's code and resolves its message through whichever SCard instance is current.
 */
using System;
using QuateDex.Native;

namespace QuateDex.Native
{
  public class OSVersionInfo 
  {
	  private WinSys.OsVersionInfo info;

	  internal OSVersionInfo(WinSys.OsVersionInfo sysinfo) {
		  info = sysinfo;
	  }

	  public int MajorVersion { get { return info.dwMajorVersion; } }
	  public int MinorVersion { get { return info.dwMinorVersion; } }
	  public int BuildNumber { get { return info.dwBuildNumber; } }
	  public int Platform { get { return info.dwPlatformId; } }
	  public string CSDVersion { get { return info.szCSDVersion; } }

      public override string ToString() {
            return info.ToString();
        }
}



public class PubSys 


{
    private PubSys() { }

	/// <summary>
	/// Each read calls GetVersionExX again, so two reads give separate snapshots rather than a
	/// cached value.
	/// </summary>
	public static OSVersionInfo  VersionInfo {
		get { return new OSVersionInfo(WinSys.Instance.GetVersionExX()); }
	}
}

}


namespace QuateDex.Native {
    using System;
    using System.Security;
    using System.Security.Permissions;
    /// <devdoc>
    /// <para>
    ///    The exception that is thrown when a smart card call returns an error.</para>
    /// </devdoc>
    [CLSCompliant(false)]
    public class SCardException : WinSysException {
        /// <devdoc>
        /// <para>Initializes a new instance of the SCardException class using the specified 
        ///    error.</para>
        ///        </devdoc>
        public SCardException(SCard.SCardErrorCode error) : base((int)error) {
        }

        /// <devdoc>
        /// <para>Initializes a new instance of the SCardException class using the specified 
        ///    error and customized error message.</para>
        ///        </devdoc>
        public SCardException(SCard.SCardErrorCode error, string info) : base((int)error, info) {
        }


        public SCard.SCardErrorCode SCardError {
            get { return (SCard.SCardErrorCode)ErrorCode; }
        }

        /// <devdoc>
        /// <para>Returns the error message of the smart card layer for the error code.</para>
        ///        </devdoc>

        public override string Message
        {
            get
            {
                // The message text comes from the active platform layer, so on pcsc-lite it is the
                // library's own wording for the code; with no instance, the base exception's
                // message is used.
                SCard instance = SCard.Instance;
                if (instance != null)
                    return instance.GetErrorMessage(SCardError);
                else
                    return base.Message;
            }
        }




    }
}
