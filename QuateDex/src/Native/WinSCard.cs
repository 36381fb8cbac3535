/*
 * Implements the SCard base class on top of the native winscard library. Each public override
 * converts its managed enum arguments to Int32, calls the matching P/Invoke declaration and casts
 * the native status back to SCardErrorCode. Check is a static probe to run before constructing the
 * class: it returns false on the compact framework, and otherwise reports whether the library and
 * its entry point can be bound at all. Variable-size outputs use one of two patterns: reader lists
 * and attributes ask for the length with a null buffer, then allocate and fetch, while status and
 * transmit use caller-sized or fixed buffers. GetPCI finds the exported protocol control
 * structures by name in the winscard module.
 */
using System;
using System.Runtime.InteropServices;
using QuateDex.Native.Marshaling;

namespace QuateDex.Native
{
	/// <summary>
	/// WinSCardCF derives from this class for the compact framework and replaces only
	/// SCardGetStatusChange, so every other call shares these imports.
	/// </summary>
	internal class WinSCard : Native.SCard
	{
		#region Imported functions
		/// <summary>
		/// Protected rather than private so that WinSCardCF.Check can reuse this import for its own
		/// availability probe.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardIsValidContext", ExactSpelling = true)]
		protected static extern Int32 _SCardIsValidContext(IntPtr hContext);

		[DllImport("winscard", EntryPoint = "SCardEstablishContext", ExactSpelling = true)]
		private static extern Int32 _SCardEstablishContext(UInt32 dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

		[DllImport("winscard", EntryPoint = "SCardReleaseContext", ExactSpelling = true)]
		private static extern Int32 _SCardReleaseContext(IntPtr hContext);

		[DllImport("winscard", EntryPoint = "SCardCancel", ExactSpelling = true)]
		private static extern Int32 _SCardCancel(IntPtr hContext);

		/// <summary>
		/// With CharSet.Auto the char arrays carry native multi-strings, and pcchReaders counts
		/// characters, not bytes, so the value it returns can be used directly as a char[] length.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardListReaders", CharSet = CharSet.Auto)]
		private static extern Int32 _SCardListReaders(
			IntPtr hContext,
			char[] mszGroups,
			char[] mszReaders,
			ref Int32 pcchReaders);
		
		[DllImport("winscard.dll", EntryPoint = "SCardGetAttrib", ExactSpelling = true)]
		private static extern Int32 _SCardGetAttrib(
			IntPtr hCard,
			Int32 dwAttrId,
			byte[] pbAttr,
			ref Int32 pcbAttrLen);

		[DllImport("winscard", EntryPoint = "SCardSetAttrib", ExactSpelling = true)]
		private static extern Int32 _SCardSetAttrib(
			IntPtr hCard,
			Int32 dwAttrId,
			byte[] pbAttr,
			Int32 cbAttrLen);

		[DllImport("winscard", EntryPoint = "SCardStatus", CharSet = CharSet.Auto)]
		private static extern Int32 _SCardStatus(
			IntPtr hCard,
			char[] szReaderName,
			ref Int32 pcchReaderLen,
			out Int32 pdwState,
			out Int32 pdwProtocol,
			byte[] pbAtr,
			ref Int32 pcbAtrLen);

		/// <summary>
		/// [In, Out] makes the marshaler copy the state fields updated by the native call back into
		/// the managed array after the call returns.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Auto)]
		private static extern Int32 _SCardGetStatusChange(
			IntPtr hContext, 
			Int32 dwTimeout, 
			[In, Out] 
			Native.SCard.SCARD_READERSTATE[] rgReaderStates,
			Int32 cReaders);

		[DllImport("winscard", EntryPoint = "SCardConnect", CharSet = CharSet.Auto)]
		private static extern Int32 _SCardConnect(
			IntPtr hContext,
			string szReader,
			Int32 dwShareMode,
			Int32 dwPreferredProtocols,
			out IntPtr phCard,
			out Int32 pdwActiveProtocol);

		[DllImport("winscard", EntryPoint = "SCardReconnect", ExactSpelling = true)]
		private static extern Int32 _SCardReconnect(
			IntPtr hCard, 
			Int32 dwShareMode, 
			Int32 dwPreferredProtocols, 
			Int32 dwInitialization,
			out Int32 pdwActiveProtocol);

		[DllImport("winscard", EntryPoint = "SCardDisconnect", ExactSpelling = true)]
		private static extern Int32 _SCardDisconnect(IntPtr hCard, Int32 dwDisposition);

		[DllImport("winscard", EntryPoint = "SCardBeginTransaction", ExactSpelling = true)]
		private static extern Int32 _SCardBeginTransaction([In] IntPtr hCard);

		[DllImport("winscard", EntryPoint = "SCardEndTransaction", ExactSpelling = true)]
		private static extern Int32 _SCardEndTransaction([In] IntPtr hCard, Int32 dwDisposition);

		/// <summary>
		/// pbSendBuffer is only copied to native memory and pbRecvBuffer is only copied back;
		/// pcbRecvLength carries the capacity in and the received count out.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardTransmit", ExactSpelling = true)]
		private static extern Int32 _SCardTransmit(
			IntPtr hCard,
			IntPtr pioSendPci,
			[In]
			byte[] pbSendBuffer,
			Int32 cbSendLength,
			IntPtr pioRecvPci,
			[Out]
			byte[] pbRecvBuffer,
			ref Int32 pcbRecvLength);

		#endregion

		#region Constructor
		internal WinSCard() : base()
		{
		}
		#endregion

		#region Class methods
		/// <summary>Factory check for this implementation</summary>
		/// <returns><see langword="true"/> if SCard implementation is available (pinvoke accessed SCardIsValidContext()), otherwise <see langword="false"/></returns>
		internal static bool Check()
		{
			// The compact framework is handled by WinSCardCF, whose Check applies the opposite
			// test, so at most one of the two reports true.
			if (WinSys.IsCompactFramework)
				return false;

			// The return value of the probe is ignored because a zero handle tells us nothing;
			// only whether the call binds matters. Each of the three caught exceptions means the
			// library or entry point could not be loaded.
			try
			{
				// Check "winscard"
				_SCardIsValidContext(IntPtr.Zero);
				return true;
			}
			catch (DllNotFoundException)
			{ }
			catch (EntryPointNotFoundException)
			{ }
			catch (MissingMethodException)
			{ }
			// Reached only after one of the load exceptions was caught.
			return false;
		}
		#endregion

		#region Implementation
		public override SCard.SCardErrorCode SCardIsValidContext(IntPtr hContext)
		{
			Int32 lRet = _SCardIsValidContext(hContext);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardEstablishContext(
			SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext)
		{
			// The scope is passed as UInt32 because the import declares dwScope as unsigned.
			Int32 lRet = _SCardEstablishContext((UInt32)dwScope, pvReserved1, pvReserved2, out phContext);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardReleaseContext(IntPtr hContext)
		{
			Int32 lRet = _SCardReleaseContext(hContext);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardCancel(IntPtr hContext)
		{
			Int32 lRet = _SCardCancel(hContext);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardListReaders(IntPtr hContext, string[] mszGroups, out string[] mszReaders)
		{
			char[] mszGrp = ToMultiString(mszGroups);
			// Starting at 0 with a null reader buffer makes the first call only report the
			// required length in characters.
			Int32 cchR = (Int32)0;

			// First determine the size needed to fill array
			Int32 lRet = _SCardListReaders(hContext, mszGrp, null, ref cchR);
			if ((SCardErrorCode)lRet == SCardErrorCode.SCARD_S_SUCCESS)
			{
				// Read the array and convert it in .NET representation
				char[] mszRdrs = new char[cchR];
				// The status of this second call is the one returned, and mszReaders is built from
				// the buffer whatever that status is.
				lRet = _SCardListReaders(hContext, mszGrp, mszRdrs, ref cchR);
				mszReaders = ToStringArray(mszRdrs);
			}
			else
			{
				// Only a failure of the sizing call gives null here; callers must check for null
				// before using the array.
				mszReaders = null;
			}
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardGetAttrib(
			IntPtr hCard, SCard.SCardAttrib dwAttrId, out byte[] pbAttr)
		{
			Int32 attribLen = 0;
			// Same two-step pattern as SCardListReaders: a null buffer with length 0 asks only for
			// the size in bytes.
			Int32 lRet = _SCardGetAttrib(hCard, (Int32)dwAttrId, null, ref attribLen);
			if ((SCardErrorCode)lRet == SCardErrorCode.SCARD_S_SUCCESS)
			{
				pbAttr = new byte[attribLen];
				lRet = _SCardGetAttrib(hCard, (Int32)dwAttrId, pbAttr, ref attribLen);
				// If the fetch reports fewer bytes than were allocated, the array is cut to fit.
				// For example, 32 bytes allocated and 20 returned gives a 20-byte array.
				if (attribLen != pbAttr.Length)
				{
					byte[] t = new byte[attribLen];
					Array.Copy(pbAttr, 0, t, 0, attribLen);
					pbAttr = t;
				}
			}
			else
			{
				pbAttr = null;
			}
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardSetAttrib(IntPtr hCard, SCard.SCardAttrib dwAttrId, byte[] pbAttr)
		{
			// A null attribute is passed through with a length of 0.
			Int32 lRet = _SCardSetAttrib(hCard, (Int32)dwAttrId, pbAttr, (pbAttr == null) ? 0 : pbAttr.Length);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardStatus(IntPtr hCard,
			out string[] szReaderName,
			out SCard.SCardCardState pdwState,
			out SCard.SCardProtocol pdwProtocol,
			out byte[] pbAtr)
		{
			Int32 iProtocol;
			// Fixed buffers of 512 chars and 64 bytes are used instead of a sizing call; the
			// native call rewrites namesLen and atrLen to the amounts it filled.
			char[] mszNames = new char[512];
			Int32 namesLen = 512;
			byte[] atr = new byte[64];
			Int32 atrLen = 64;
			Int32 iState;
			Int32 lRet = _SCardStatus(hCard, mszNames, ref namesLen, out iState, out iProtocol, atr, ref atrLen);
			szReaderName = ToStringArray(mszNames);
			// The ATR is cut to the reported length even when lRet is an error. For example,
			// atrLen 19 gives a 19-byte pbAtr.
			pbAtr = new byte[atrLen];
			Array.Copy(atr, 0, pbAtr, 0, (int)atrLen);
			pdwProtocol = (SCard.SCardProtocol)iProtocol;
			pdwState = (SCard.SCardCardState)iState;
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardGetStatusChange(IntPtr hContext, Int32 dwTimeout, SCard.SCARD_READERSTATE[] rgReaderStates)
		{
			// A null state array is sent as a count of 0.
			Int32 lRet = _SCardGetStatusChange(hContext, dwTimeout, rgReaderStates, (rgReaderStates == null ? 0 : rgReaderStates.Length));
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardConnect(IntPtr hContext, string szReader, SCardShare dwShareMode, SCardProtocol dwPreferredProtocols, out IntPtr phCard, out SCard.SCardProtocol pdwActiveProtocol)
		{
			Int32 iActiveProt;
			// The active protocol comes back as Int32 and is cast to the enum only after the call.
			Int32 lRet = _SCardConnect(hContext, szReader, (Int32)dwShareMode, (Int32)dwPreferredProtocols, out phCard, out iActiveProt);
			pdwActiveProtocol = (SCard.SCardProtocol)iActiveProt;
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardReconnect(IntPtr hCard, SCardShare dwShareMode, SCardProtocol dwPreferredProtocols, SCardDisposition dwInitialization, out SCardProtocol pdwActiveProtocol)
		{
			Int32 iActiveProt;
			Int32 lRet = _SCardReconnect(hCard, (Int32)dwShareMode, (Int32)dwPreferredProtocols, (Int32)dwInitialization, out iActiveProt);
			pdwActiveProtocol = (SCard.SCardProtocol)iActiveProt;
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition)
		{
			Int32 lRet = _SCardDisconnect(hCard, (Int32)dwDisposition);
			return (SCardErrorCode)lRet;
		}

		public override SCard.SCardErrorCode SCardBeginTransaction(IntPtr hCard)
		{
			Int32 lRet = _SCardBeginTransaction(hCard);
			return (SCardErrorCode)lRet;
		}

		public override SCardErrorCode SCardEndTransaction(IntPtr hCard, SCardDisposition dwDisposition)
		{
			Int32 lRet = _SCardEndTransaction(hCard, (Int32)dwDisposition);
			return (SCardErrorCode)lRet;
		}

		public override SCardErrorCode SCardTransmit(
			IntPtr hCard,
			IntPtr pioSendPci,
			byte[] pbSendBuffer,
			IntPtr pioRecvPci,
			byte[] pbRecvBuffer,
			out Int32 pcbRecvLength)
		{
			// Both buffers must be non-null because their lengths are read here. pbRecvBuffer is
			// not trimmed, so callers must read only the first pcbRecvLength bytes.
			pcbRecvLength = pbRecvBuffer.Length;
			int iSendLength = pbSendBuffer.Length;
			Int32 lRet = _SCardTransmit(hCard, pioSendPci, pbSendBuffer, iSendLength, pioRecvPci, pbRecvBuffer, ref pcbRecvLength);
			return (SCardErrorCode)lRet;
		}

		protected override IntPtr GetPCI(SCardProtocol prot)
		{
			WinSys ws;
			IntPtr hlib;
			IntPtr ptMem;
			try
			{
				ws = WinSys.Instance;
				hlib = ws.GetModuleHandleX("winscard");
				// T0, T1 and RAW map to their exported PCI symbols; any other protocol value,
				// including a combination of flags, yields IntPtr.Zero.
				switch (prot)
				{
				case SCard.SCardProtocol.SCARD_PROTOCOL_T0:
					ptMem = ws.GetProcAddressX(hlib, "g_rgSCardT0Pci");
					break;
				case SCard.SCardProtocol.SCARD_PROTOCOL_T1:
					ptMem = ws.GetProcAddressX(hlib, "g_rgSCardT1Pci");
					break;
				case SCard.SCardProtocol.SCARD_PROTOCOL_RAW:
					ptMem = ws.GetProcAddressX(hlib, "g_rgSCardRawPci");
					break;
				default:
					ptMem = IntPtr.Zero;
					break;
				}
			}
			catch (WinSysException wex)
			{
				// Every failure while resolving the module or symbol ends in a zero pointer
				// instead of an exception reaching the caller.
				string msg = wex.Message;
				Int32 err = (Int32)wex.ErrorCode;
				ptMem = IntPtr.Zero;
			}
			catch (Exception zex)
			{
				string msg = zex.Message;
				ptMem = IntPtr.Zero;
			}
			catch
			{
				ptMem = IntPtr.Zero;
			}
			// A zero result means either an unsupported protocol or a failed lookup, and callers
			// cannot tell the two apart.
			return ptMem;
		}
		#endregion
	}
}
