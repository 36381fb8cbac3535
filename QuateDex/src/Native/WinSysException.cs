/*
 * Wraps a Windows error code, taken from WinSys.GetLastError or given by the caller, together with
 * optional info text in an exception. Message puts the info text above the WinSys.GetErrorText
 * output. The properties split the 32-bit code into severity, flag bits, facility and code fields,
 * and serialization carries both fields.
 */
using System;
using System.Text;

namespace QuateDex.Native
{
	[Serializable]
	[CLSCompliant(false)]
	public class WinSysException : Exception, System.Runtime.Serialization.ISerializable
	{
		private int errorCode;

		private string infoText;

		/// <summary>
		/// Falls back to decimal and hex text when no WinSys instance exists; error 5 gives
		/// "Windows API error: 5 (5)".
		/// </summary>
		public override string Message
		{
			get
			{
				WinSys ws = WinSys.Instance;

				string e;

				if( ws != null )
				{
					e = ws.GetErrorText((int)errorCode);
				}
				else
				{
					e = "Windows API error: " + ((int)errorCode).ToString() + String.Format(" ({0:X})", errorCode);
				}
				
				if( infoText != null )
				{
					e = infoText + "\n" + e;
				}

				return e;
			}
		}

		public string Info
		{
			get { return infoText; }
			set { infoText = value; }
		}

		/// <summary>
		/// Example: 0xC0070002 gives Severity Error (3), Facility 7 (FACILITY_WIN32) and Code 2.
		/// </summary>
		public SEVERITY Severity
		{
			get { return (SEVERITY)((errorCode & 0xC0000000) >> 30); }
		}

		public bool Customer
		{
			get { return !(0 == (errorCode & 0x20000000)); }
		}

		public bool Reserved
		{
			get { return !(0 == (errorCode & 0x10000000)); }
		}

		public FACILITY Facility
		{
			get { return (FACILITY)((errorCode & 0x0FFF0000) >> 16); }
		}

		public uint Code
		{
			get { return (uint)((errorCode & 0x0000FFFF)); }
		}

		public uint ErrorCode
		{
			get { return (uint)errorCode; }
		}

		/// <summary>
		/// Reads the last error at construction, so the exception should be created directly after
		/// the failing call.
		/// </summary>
		public WinSysException()
		{
			errorCode = WinSys.GetLastError();
		}

		public WinSysException( string info )
		{
			errorCode = WinSys.GetLastError();
			infoText = info;
		}

		public WinSysException( int error )
		{
			errorCode = error;
		}

		public WinSysException( int error, string info )
		{
			errorCode = error;
			infoText = info;
		}

		// This constructor is needed for serialization.
		public WinSysException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
			// Key names must match those written in GetObjectData.
			errorCode = info.GetInt32("WSE_errorCode");
			infoText = info.GetString("WSE_infoText");
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("WSE_errorCode", errorCode);
			info.AddValue("WSE_infoText", infoText);
		}

		public enum SEVERITY
		{
			Success,
			Informational,
			Warning,
			Error
		};

		public enum FACILITY
		{
			FACILITY_WINDOWS_CE = 24,
			FACILITY_WINDOWS = 8,
			FACILITY_URT = 19,
			FACILITY_UMI = 22,
			FACILITY_SXS = 23,
			FACILITY_STORAGE = 3,
			FACILITY_STATE_MANAGEMENT = 34,
			FACILITY_SSPI = 9,
			FACILITY_SCARD = 16,
			FACILITY_SETUPAPI = 15,
			/// <summary>
			/// SSPI and SECURITY share the value 9, so a facility of 9 compares equal to both
			/// names.
			/// </summary>
			FACILITY_SECURITY = 9,
			FACILITY_RPC = 1,
			FACILITY_WIN32 = 7,
			FACILITY_CONTROL = 10,
			FACILITY_NULL = 0,
			FACILITY_METADIRECTORY = 35,
			FACILITY_MSMQ = 14,
			FACILITY_MEDIASERVER = 13,
			FACILITY_INTERNET = 12,
			FACILITY_ITF = 4,
			FACILITY_HTTP = 25,
			FACILITY_DPLAY = 21,
			FACILITY_DISPATCH = 2,
			FACILITY_CONFIGURATION = 33,
			FACILITY_COMPLUS = 17,
			FACILITY_CERT = 11,
			FACILITY_BACKGROUNDCOPY = 32,
			FACILITY_ACS = 20,
			FACILITY_AAF = 18
		}
	}

}
