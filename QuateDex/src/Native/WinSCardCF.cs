using System;
using System.Threading;
using System.Runtime.InteropServices;
using QuateDex.Native.Marshaling;

namespace QuateDex.Native
{
	/// <summary>
	/// Compact framework variant; it inherits every call except the status change wait, which needs
	/// manual marshaling of the reader state array.
	/// </summary>
	internal class WinSCardCF : WinSCard
	{
		#region Imported functions
		/// <summary>
		/// Takes the state array as a raw pointer so the marshaling can be done by hand, in both
		/// directions.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Unicode)]
		private static extern Int32 _SCardGetStatusChange(
			IntPtr hContext,
			Int32 dwTimeout,
			IntPtr rgReaderStates,
			Int32 cReaders);
		#endregion

		#region Constructor
		internal WinSCardCF() : base()
		{}
		#endregion

		#region Class methods
		/// <summary>Factory check for this implementation</summary>
		/// <returns><see langword="true"/> if SCard implementation is available (pinvoke accessed SCardIsValidContext()), otherwise <see langword="false"/></returns>
		internal static new bool Check()
		{
			// Mirror of the desktop check: this variant is selected only on the compact framework.
			if (!WinSys.IsCompactFramework)
				return false;

			try
			{
				// Check "winscard"
				WinSCard._SCardIsValidContext(IntPtr.Zero);
				return true;
			}
			catch (DllNotFoundException)
			{ }
			catch (EntryPointNotFoundException)
			{ }
			catch (MissingMethodException)
			{ }
			return false;
		}
		#endregion

		#region Implementation		
		/// <summary>Get reader layer's status</summary>
		/// <param name="hContext">Pointer to context.</param>
		/// <param name="dwTimeout">Timeout in milliseconds.</param>
		/// <param name="rgReaderStates">Reader status informations.</param>
		/// <returns>SCARD_S_SUCCESS if status changed or SCARD_E_TIMEOUT if time limit exceeded (dwTimeOut).</returns>
		public override SCardErrorCode SCardGetStatusChange(IntPtr hContext, Int32 dwTimeout, SCard.SCARD_READERSTATE[] rgReaderStates)
		{
			// Workaround, framework 2.0 does not marshal (from unmanaged -> managed) rgReaderStates.
			ZCCustomMarshaler cm = MarshalAsReaderState.GetZCInstance("");
			// Native copy of the states; it must be read back and freed after the call whatever
			// the result.
			IntPtr p = cm.MarshalManagedToNative(rgReaderStates);
			// Unlike the desktop version, a null state array throws here because Length is read
			// unconditionally.
			Int32 lRet = _SCardGetStatusChange(hContext, dwTimeout, p, rgReaderStates.Length);
			object o = rgReaderStates;
			// Copies the updated event states back into the caller's array, since the states are
			// in/out.
			cm.MarshalNativeToManaged(p, ref o);
			cm.CleanUpNativeData(p);
			return (SCardErrorCode)lRet;
		}
		#endregion
	}
}
