/*
 * Abstract PC/SC layer. Instance picks, once, the first platform binding whose Check passes:
 * winscard on desktop Windows, winscard on the compact framework, then pcsc-lite elsewhere.
 * The raw calls return the PC/SC status code; the methods ending in X throw SCardException
 * instead, as WinSys does for its calls. Enum values are the winscard ones; the pcsc-lite
 * binding converts where the two differ.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuateDex.Native
{
	/// <summary>
	/// Declares the PC/SC smart-card API as abstract methods that each platform binding implements,
	/// together with the shared enums, the reader-state struct and the string helpers. Instance
	/// chooses a binding on first use and caches the result, so later calls never search again. The
	/// raw methods return the status code. The X methods pass that code to Check, which throws
	/// SCardException on anything but success and otherwise lets the out values through. The
	/// multi-string helpers convert between string arrays and the zero-separated,
	/// double-zero-terminated character lists that reader-name parameters use.
	/// </summary>
	[CLSCompliant(false)]
	public abstract class SCard
	{
		static SCard _scard = null;
		static bool _scardSearchDone = false;

		public static SCard Instance
		{
			get
			{
				// The lock on the type keeps the search to a single run when threads ask at the
				// same time. The flag is set before the checks, so if every Check fails, _scard
				// stays null and Instance returns null from then on.
				lock (typeof(SCard)) {
					if (!_scardSearchDone) {
						_scardSearchDone = true;
						if (WinSCard.Check()) {
							_scard = new WinSCard();
						} else if (WinSCardCF.Check()) {
							_scard = new WinSCardCF();
						} else if (MuscleSCard.Check()) {
							_scard = new MuscleSCard();
						}
					}
				}
				return _scard;
			}
		}

		#region types
		public enum SCardErrorCode : int
		{
			SCARD_S_SUCCESS = 0,
			/// <summary>
			/// The unchecked casts store these codes, whose high bit is set, as negative int
			/// values, which matches the signed status the calls return.
			/// </summary>
			SCARD_F_INTERNAL_ERROR = unchecked((int)0x80100001),
			SCARD_E_CANCELLED = unchecked((int)0x80100002),
			SCARD_E_INVALID_HANDLE = unchecked((int)0x80100003),
			SCARD_E_INVALID_PARAMETER = unchecked((int)0x80100004),
			SCARD_E_INVALID_TARGET = unchecked((int)0x80100005),
			SCARD_E_NO_MEMORY = unchecked((int)0x80100006),
			SCARD_F_WAITED_TOO_LONG = unchecked((int)0x80100007),
			SCARD_E_INSUFFICIENT_BUFFER = unchecked((int)0x80100008),
			SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009),
			SCARD_E_TIMEOUT = unchecked((int)0x8010000A),
			SCARD_E_SHARING_VIOLATION = unchecked((int)0x8010000B),
			SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C),
			SCARD_E_UNKNOWN_CARD = unchecked((int)0x8010000D),
			SCARD_E_CANT_DISPOSE = unchecked((int)0x8010000E),
			SCARD_E_PROTO_MISMATCH = unchecked((int)0x8010000F),
			SCARD_E_NOT_READY = unchecked((int)0x80100010),
			SCARD_E_INVALID_VALUE = unchecked((int)0x80100011),
			SCARD_E_SYSTEM_CANCELLED = unchecked((int)0x80100012),
			SCARD_F_COMM_ERROR = unchecked((int)0x80100013),
			SCARD_F_UNKNOWN_ERROR = unchecked((int)0x80100014),
			SCARD_E_INVALID_ATR = unchecked((int)0x80100015),
			SCARD_E_NOT_TRANSACTED = unchecked((int)0x80100016),
			SCARD_E_READER_UNAVAILABLE = unchecked((int)0x80100017),
			SCARD_E_NO_SERVICE = unchecked((int)0x8010001D),
			SCARD_E_UNEXPECTED = unchecked((int)0x8010001F),
			SCARD_E_UNSUPPORTED_FEATURE = unchecked((int)0x80100022),
			SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E),
			SCARD_W_UNSUPPORTED_CARD = unchecked((int)0x80100065),
			SCARD_W_UNRESPONSIVE_CARD = unchecked((int)0x80100066),
			SCARD_W_UNPOWERED_CARD = unchecked((int)0x80100067),
			SCARD_W_RESET_CARD = unchecked((int)0x80100068),
			SCARD_W_REMOVED_CARD = unchecked((int)0x80100069),
			SCARD_W_INSERTED_CARD = unchecked((int)0x8010006A),
		}

		public enum SCardScope : int
		{
			SCARD_SCOPE_USER = 0,
			SCARD_SCOPE_TERMINAL = 1,
			SCARD_SCOPE_SYSTEM = 2,
		}

		public enum SCardShare : int
		{
			SCARD_SHARE_EXCLUSIVE = 1,
			SCARD_SHARE_SHARED = 2,
			SCARD_SHARE_DIRECT = 3,
		}

		public enum SCardDisposition : int
		{
			SCARD_LEAVE_CARD = 0,
			SCARD_RESET_CARD = 1,
			SCARD_UNPOWER_CARD = 2,
			SCARD_EJECT_CARD = 3,
		}

		[Flags]
		public enum SCardProtocol : int
		{
			Undefined = 0,
			SCARD_PROTOCOL_T0 = 0x0001,
			SCARD_PROTOCOL_T1 = 0x0002,
			SCARD_PROTOCOL_RAW = 0x10000,
			/// <summary>
			/// SCARD_PROTOCOL_ANY is T0 | T1, value 3, and does not include RAW.
			/// </summary>
			SCARD_PROTOCOL_ANY = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
		}

		/// <summary>
		/// Card state as SCardStatus reports it; the short names alias the SCARD_ ones.
		/// </summary>
		public enum SCardCardState : int
		{
			SCARD_UNKNOWN = 0,
			SCARD_ABSENT = 1,
			SCARD_PRESENT = 2,
			SCARD_SWALLOWED = 3,
			SCARD_POWERED = 4,
			SCARD_NEGOTIABLE = 5,
			SCARD_SPECIFIC = 6,
			Undefined = SCARD_UNKNOWN,
			Absent = SCARD_ABSENT,
			Present = SCARD_PRESENT,
			Swallowed = SCARD_SWALLOWED,
			Powered = SCARD_POWERED,
			Negotiable = SCARD_NEGOTIABLE,
			Specific = SCARD_SPECIFIC,
		}

		[Flags]
		public enum SCardState : int
		{
			SCARD_STATE_UNAWARE = 0x0000,
			SCARD_STATE_IGNORE = 0x0001,
			SCARD_STATE_CHANGED = 0x0002,
			SCARD_STATE_UNKNOWN = 0x0004,
			SCARD_STATE_UNAVAILABLE = 0x0008,
			SCARD_STATE_EMPTY = 0x0010,
			SCARD_STATE_PRESENT = 0x0020,
			SCARD_STATE_ATRMATCH = 0x0040,
			SCARD_STATE_EXCLUSIVE = 0x0080,
			SCARD_STATE_INUSE = 0x0100,
			SCARD_STATE_MUTE = 0x0200,
		}

		public enum SCardAttrib : int
		{
			SCARD_ATTR_VENDOR_NAME = 0x00010100,
			SCARD_ATTR_ATR_STRING = 0x00090303,
		}

		/// <summary>
		/// One reader's state for SCardGetStatusChange; the layout is winscard's, the other
		/// bindings marshal the fields by hand.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SCARD_READERSTATE
		{
			public string szReader;
			public IntPtr pvUserData;
			public int dwCurrentState;
			public int dwEventState;
			public int cbAtr;
			/// <summary>
			/// SizeConst fixes rgbAtr at 36 bytes inline in the struct; cbAtr tells how many of
			/// those bytes hold the ATR.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
			public byte[] rgbAtr;

			public SCardState CurrentState
			{
				get { return (SCardState)dwCurrentState; }
				set { dwCurrentState = (int)value; }
			}

			public SCardState EventState
			{
				get { return (SCardState)dwEventState; }
				set { dwEventState = (int)value; }
			}

			public byte[] ATR
			{
				get
				{
					// Returns null when there is no buffer or the count is zero or negative.
					// Otherwise it copies the first cbAtr bytes, capped at the buffer length; for
					// example, cbAtr 40 with a 36-byte buffer yields 36 bytes.
					if (rgbAtr == null || cbAtr <= 0) return null;
					byte[] atr = new byte[System.Math.Min(cbAtr, rgbAtr.Length)];
					Array.Copy(rgbAtr, atr, atr.Length);
					return atr;
				}
			}
		}
		#endregion

		#region calls implemented by the platform bindings
		public abstract SCardErrorCode SCardIsValidContext(IntPtr hContext);
		public abstract SCardErrorCode SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
		public abstract SCardErrorCode SCardReleaseContext(IntPtr hContext);
		public abstract SCardErrorCode SCardCancel(IntPtr hContext);
		public abstract SCardErrorCode SCardListReaders(IntPtr hContext, string[] mszGroups, out string[] mszReaders);
		public abstract SCardErrorCode SCardGetAttrib(IntPtr hCard, SCardAttrib dwAttrId, out byte[] pbAttr);
		public abstract SCardErrorCode SCardSetAttrib(IntPtr hCard, SCardAttrib dwAttrId, byte[] pbAttr);
		public abstract SCardErrorCode SCardStatus(IntPtr hCard, out string[] szReaderName, out SCardCardState pdwState, out SCardProtocol pdwProtocol, out byte[] pbAtr);
		public abstract SCardErrorCode SCardGetStatusChange(IntPtr hContext, Int32 dwTimeout, SCARD_READERSTATE[] rgReaderStates);
		public abstract SCardErrorCode SCardConnect(IntPtr hContext, string szReader, SCardShare dwShareMode, SCardProtocol dwPreferredProtocols, out IntPtr phCard, out SCardProtocol pdwActiveProtocol);
		public abstract SCardErrorCode SCardReconnect(IntPtr hCard, SCardShare dwShareMode, SCardProtocol dwPreferredProtocols, SCardDisposition dwInitialization, out SCardProtocol pdwActiveProtocol);
		public abstract SCardErrorCode SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition);
		public abstract SCardErrorCode SCardBeginTransaction(IntPtr hCard);
		public abstract SCardErrorCode SCardEndTransaction(IntPtr hCard, SCardDisposition dwDisposition);
		public abstract SCardErrorCode SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, IntPtr pioRecvPci, byte[] pbRecvBuffer, out Int32 pcbRecvLength);
		/// <summary>
		/// Each binding supplies the protocol control information pointer for a protocol;
		/// SCARD_PCI_T0 and SCARD_PCI_T1 read it through here for use with SCardTransmit.
		/// </summary>
		protected abstract IntPtr GetPCI(SCardProtocol prot);

		/// <summary>
		/// Only the pcsc-lite binding implements control codes.
		/// </summary>
		public virtual SCardErrorCode SCardControl(IntPtr hCard, Int32 dwControlCode, byte[] lpInBuffer, byte[] lpOutBuffer, out Int32 lpBytesReturned)
		{
			// The out count is set to 0 before returning, so callers see no data along with the
			// unsupported-feature code.
			lpBytesReturned = 0;
			return SCardErrorCode.SCARD_E_UNSUPPORTED_FEATURE;
		}

		public virtual string GetErrorMessage(SCardErrorCode error)
		{
			// The default message is the enum name, such as SCARD_E_TIMEOUT; a code with no enum
			// name prints as its number.
			return error.ToString();
		}
		#endregion

		#region throwing forms
		public void SCardEstablishContextX(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext)
		{
			Check(SCardEstablishContext(dwScope, pvReserved1, pvReserved2, out phContext));
		}

		public string[] SCardListReadersX(IntPtr hContext, string[] mszGroups)
		{
			string[] readers;
			// readers is returned only when Check does not throw, so a failed listing never hands
			// back an array.
			Check(SCardListReaders(hContext, mszGroups, out readers));
			return readers;
		}

		public void SCardGetStatusChangeX(IntPtr hContext, Int32 dwTimeout, SCARD_READERSTATE[] rgReaderStates)
		{
			Check(SCardGetStatusChange(hContext, dwTimeout, rgReaderStates));
		}

		private static void Check(SCardErrorCode error)
		{
			// Every value other than success throws, including the SCARD_W_ warning codes.
			if (error != SCardErrorCode.SCARD_S_SUCCESS)
				throw new SCardException(error);
		}
		#endregion

		public IntPtr SCARD_PCI_T0
		{
			get { return GetPCI(SCardProtocol.SCARD_PROTOCOL_T0); }
		}

		public IntPtr SCARD_PCI_T1
		{
			get { return GetPCI(SCardProtocol.SCARD_PROTOCOL_T1); }
		}

		#region multi-string helpers
		/// <summary>
		/// Each string followed by a zero char, then one more zero; null stays null.
		/// </summary>
		protected static char[] ToMultiString(string[] strings)
		{
			if (strings == null) return null;
			List<char> chars = new List<char>();
			foreach (string s in strings) {
				// Each entry has to be non-null. An empty entry adds a zero right after the
				// previous terminator, which ToStringArray reads as the end of the list.
				chars.AddRange(s.ToCharArray());
				chars.Add('\0');
			}
			// The extra zero ends the list: {"A","B"} becomes A\0B\0\0, and an empty array becomes
			// a single \0.
			chars.Add('\0');
			return chars.ToArray();
		}

		/// <summary>
		/// Splits at zero chars and stops at the first empty entry.
		/// </summary>
		protected static string[] ToStringArray(char[] multiString)
		{
			if (multiString == null) return null;
			List<string> strings = new List<string>();
			int start = 0;
			for (int i = 0; i < multiString.Length; i++) {
				if (multiString[i] != '\0') continue;
				// A zero directly after the previous one, or at index 0, ends the list. For
				// example, "A\0B\0\0X" yields {"A","B"} and ignores the X. A last entry with no
				// terminating zero is dropped as well.
				if (i == start) break;
				strings.Add(new string(multiString, start, i - start));
				start = i + 1;
			}
			return strings.ToArray();
		}
		#endregion
	}
}
