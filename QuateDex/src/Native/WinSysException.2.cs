using System;

namespace QuateDex.Native 
{
	/// <summary>
	/// WinSysException is a class that encapsulates all errors that might occur in WinSys.
	/// If your system underlies WinSys, you can error queries of your system - otherwise you
	/// get just the error code. This class unifies all error paths to one single one.
	/// </summary>
	[CLSCompliant(false)]
	public class WinSysException : Exception
	{
		private int errorCode;
		private string infoText;


		#region "Constructor"
		/// <summary>
		/// WinSysException constructor
		/// </summary>
		public WinSysException() {
			// The error is read at construction, so this must be created right after the failing
			// call, before any other call resets it.
			this.errorCode = WinSys.GetLastError();
		}
		
		/// <summary>
		/// WinSysException constructor
		/// </summary>
		/// <param name="info"></param>
		public WinSysException(string info) {
			this.errorCode = WinSys.GetLastError();
			this.infoText  = info;
		}

		/// <summary>
		/// WinSysException constructor
		/// </summary>
		/// <param name="error"></param>
		public WinSysException(int error) {
			this.errorCode = error;
		}

		/// <summary>
		/// WinSysException constructor
		/// </summary>
		/// <param name="error"></param>
		/// <param name="info"></param>
		public WinSysException(int error, string info) {
			this.errorCode = error;
			this.infoText  = info;
		}
		#endregion "Constructor"

		#region "Properties"
		/// <summary>
		/// Message property overrides an inherited Exception Property
		/// </summary>
		public override string Message {
			get {
				WinSys sys = WinSys.Instance;
				string text;
				// Without a WinSys instance the text falls back to the code in decimal and hex,
				// e.g. 5 gives "Windows API error: 5 (5)".
				if (sys != null)
					text = sys.GetErrorText(this.errorCode);
				else 
					text = "Windows API error: " 
						+ this.errorCode.ToString() 
						+ string.Format(" ({0:X})", this.errorCode);
				// Info text, when set, comes first on its own line ahead of the system text.
				if (infoText != null)
					text = this.infoText + "\n" + text;
				return text;
			}
		}

		/// <summary>
		/// Infotext property
		/// </summary>
		public string Info {
			set { infoText = value; }
			get { return infoText; }
		}

		/// <summary>
		/// As per Win32 specification
		/// </summary>
		public enum SEVERITY:int {Success = 0, Informational = 1, Warning = 2, Error = 3} // from WINERROR.H

		/// <summary>
		/// Property does a 30 bit shift to get the severity - see Win32 specification
		/// </summary>
		public SEVERITY Severity {
			// Top two bits: 0x80100001 gives 2 (Warning); 0xC... gives 3 (Error).
			get { return (SEVERITY)((errorCode & 0xc0000000) >> 30); }
		}

		/// <summary>
		/// Property tests bit 29 to get the customer info - see Win32 specification
		/// </summary>
		public bool Customer {
			// Bit 29 marks codes defined by a customer rather than the system.
			get { return (0 != (errorCode & (1 << 29))); }
		}

		/// <summary>
		/// Property tests bit 28 to get the reserved info - see Win32 specification
		/// </summary>
		public bool Reserved {
			get { return (0 != (errorCode & (1 << 28))); }
		}

		/// <summary>
		/// Enumer the FACILITYs winerror.h
		/// </summary>
		public enum FACILITY:int {
			FACILITY_NULL=0,
			FACILITY_RPC=1,
			FACILITY_DISPATCH=2,
			FACILITY_STORAGE=3,
			FACILITY_ITF=4,
			FACILITY_WIN32=7,
			FACILITY_WINDOWS=8,
			FACILITY_SECURITY=9,
			FACILITY_CONTROL=10,
			FACILITY_CERT=11,
			FACILITY_INTERNET=12,
			FACILITY_MEDIASERVER=13,
			FACILITY_MSMQ=14,
			FACILITY_SETUPAPI=15,
			/// <summary>
			/// Smart-card codes such as 0x8010xxxx carry facility 16 here.
			/// </summary>
			FACILITY_SCARD=16,
			FACILITY_COMPLUS=17,
			FACILITY_AAF=18,
			FACILITY_URT=19,
			FACILITY_ACS=20,
			FACILITY_DPLAY=21,
			FACILITY_UMI=22,
			FACILITY_SXS=23,
			FACILITY_WINDOWS_CE=24,
			FACILITY_HTTP=25,
			FACILITY_STATE_MANAGEMENT=34,
			FACILITY_METADIRECTORY=35,
			FACILITY_SSPI=FACILITY_SECURITY,
			FACILITY_BACKGROUNDCOPY=32,
			FACILITY_CONFIGURATION=33
		}

		/// <summary>
		/// Property does a 16 bit shift to get the facility info - see Win32 specification
		/// </summary>
		public FACILITY Facility {
			// 0x80100001 masked gives 0x00100000, shifted down gives 16 (FACILITY_SCARD).
			get { return (FACILITY)((errorCode & 0x0FFF0000) >> 16); }
		}

		/// <summary>
		/// Property masks the low 16 bits to get the code info - see Win32 specification
		/// </summary>
		public uint Code {
			// The low 16 bits: 0x80100001 gives 1.
			get { return (uint)(errorCode & 0x0000FFFF); }
		}

		/// <summary>
		/// The errorCode property that is of type uint - as per this recommendation:
		/// www.gotdotnet.com/team/fxcop/docs/rules.aspx#cid2 issue
		/// </summary>
		public uint ErrorCode {
			// Reinterprets the stored signed value bit for bit, so negative codes appear as values
			// above 0x7FFFFFFF.
			get { return (uint)this.errorCode; }
		}
		#endregion "Properties"
		}
}
