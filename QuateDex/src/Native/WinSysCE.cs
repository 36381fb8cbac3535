/*
 * Implements the WinSys operations for Windows CE by binding each one to a same-named export of
 * coredll.dll, which on CE holds the kernel, GDI and memory functions that desktop Windows spreads
 * over several DLLs. Public overrides forward their arguments to externs whose names start with an
 * underscore and return the native result. Version lookup, message formatting, escape buffer
 * sizing and COM port naming do extra managed work. Check probes coredll, so a caller can tell
 * whether these bindings load on the current system. The class keeps no state of its own.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native
{
	/// <summary>
	/// Summary description for WinSysCE.
	/// </summary>
	internal class WinSysCE : WinSys
	{
		/// <summary>
		/// Uses the separate OSVERSIONINFO_CE type, not the desktop OSVERSIONINFO, and SetLastError
		/// so the error code can be read after a false return.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="GetVersionEx", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool _GetVersionEx(
			[In, Out, MarshalAs(UnmanagedType.LPStruct)] WinSys.OSVERSIONINFO_CE lpVersionInfo);
		/// <summary>
		/// Fills lpBuffer with up to nSize characters; FormatMessageSimple passes 512 for both the
		/// buffer length and nSize.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="FormatMessage", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int _FormatMessage(
			int dwFlags, IntPtr lpSource, int dwMessageId,
			int dwLanguageId, [In, Out, MarshalAs(UnmanagedType.LPTStr)] string lpBuffer,
			int nSize);
		/// <summary>
		/// For a serial port, lpFileName must be the name built by GetCommDeviceFileName, with its
		/// trailing colon. On failure the result is INVALID_HANDLE_VALUE, not zero.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _CreateFile(
			string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes, IntPtr hTemplateFile
			);
		[DllImport("coredll.dll", EntryPoint="CloseHandle", ExactSpelling=true, SetLastError=true)]
		private static extern bool _CloseHandle(IntPtr hObject);
		/// <summary>
		/// The byte array is pinned only for the duration of the call, so these declarations suit
		/// synchronous I/O with lpOverlapped set to IntPtr.Zero.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="WriteFile", ExactSpelling=true, SetLastError=true)]
		private static extern bool _WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
		[DllImport("coredll.dll", EntryPoint="ReadFile", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ReadFile(IntPtr hFile, byte[] lpBuffer,uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
		[DllImport("coredll.dll", EntryPoint="FlushFileBuffers", ExactSpelling=true, SetLastError=true)]
		private static extern bool _FlushFileBuffers(IntPtr hFile);		
		[DllImport("coredll.dll", EntryPoint="LoadLibrary", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _LoadLibrary(
			string lpLibFileName);
		[DllImport("coredll.dll", EntryPoint="GetModuleHandle", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _GetModuleHandle(
			string lpLibFileName);
		[DllImport("coredll.dll", EntryPoint="FreeLibrary", ExactSpelling=true, SetLastError=true)]
		private static extern bool _FreeLibrary (IntPtr hLibModule);
		/// <summary>
		/// Marshals the procedure name with CharSet.Auto instead of the explicit ANSI marshaling
		/// used by the desktop binding.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="GetProcAddress", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _GetProcAddress(IntPtr hModule, string lpProcName);
		/// <summary>
		/// Marked In, Out because the native call fills the structure; SetCommState below only
		/// reads it and is marked In.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="GetCommState", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommState(
			IntPtr hFile, [In, Out, MarshalAs(UnmanagedType.LPStruct)] WinSys.sysDCB lpDCB);
		[DllImport("coredll.dll", EntryPoint="SetCommState", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommState(
			IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] WinSys.sysDCB lpDCB);
		[DllImport("coredll.dll", EntryPoint="SetCommMask", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommMask(
			IntPtr hFile, uint dwEvtMask);
		[DllImport("coredll.dll", EntryPoint="SetupComm", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetupComm(
			IntPtr hFile, uint dwInQueue, uint dwOutQueue);
		/// <summary>
		/// The managed COMMTIMEOUTS travels by ref or out, so its layout must match the native
		/// structure exactly.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="SetCommTimeouts", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommTimeouts(IntPtr hFile, ref WinSys.COMMTIMEOUTS lpCommTimeouts);
		[DllImport("coredll.dll", EntryPoint="GetCommTimeouts", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts);
		[DllImport("coredll.dll", EntryPoint="ClearCommError", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ClearCommError(IntPtr hFile,
			out uint lpErrors, out WinSys.COMSTAT lpStat);
		[DllImport("coredll.dll", EntryPoint="PurgeComm", ExactSpelling=true, SetLastError=true)]
		private static extern bool _PurgeComm(IntPtr hFile, uint dwFlags);
		[DllImport("coredll.dll", EntryPoint="EscapeCommFunction", ExactSpelling=true, SetLastError=true)]
		private static extern bool _EscapeCommFunction(IntPtr hFile, uint dwFunc);
		[DllImport("coredll.dll", EntryPoint="GetCommModemStatus", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
		[DllImport("coredll.dll", EntryPoint="SetCommBreak", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommBreak(IntPtr hFile);
		[DllImport("coredll.dll", EntryPoint="ClearCommBreak", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ClearCommBreak(IntPtr hFile);
		/// <summary>
		/// Heap handles from HeapCreate are released with HeapDestroy, and blocks from HeapAlloc
		/// with HeapFree on the same heap.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="HeapCreate", ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr _HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
		[DllImport("coredll.dll", EntryPoint="HeapDestroy", ExactSpelling=true, SetLastError=true)]
		private static extern bool _HeapDestroy(IntPtr hHeap);
		[DllImport("coredll.dll", EntryPoint="HeapAlloc", ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr _HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
		[DllImport("coredll.dll", EntryPoint="HeapFree", ExactSpelling=true, SetLastError=true)]
		private static extern bool _HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
		/// <summary>
		/// Bound from coredll rather than gdi32; the byte counts must agree with the arrays, and
		/// ExtEscape below derives them from the array lengths.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="ExtEscape", ExactSpelling=true, SetLastError=true)]
		private static extern int _ExtEscape(IntPtr hdc, int nEscape, int cbInput, byte[] lpszInData, int cbOutput, byte[] lpszOutData);

		internal WinSysCE()
		{
		}

		/// <summary>
		/// Probes coredll by calling GetVersionEx on a throwaway structure. The native result is
		/// ignored; only whether the binding succeeds matters. Returns false when the DLL, the
		/// export or the method binding is missing, as on a system without coredll.dll, and lets
		/// any other exception propagate.
		/// </summary>
		internal static bool Check()
		{
			try
			{
				WinSys.OSVERSIONINFO_CE v = new WinSys.OSVERSIONINFO_CE();
				_GetVersionEx(v);
				return true;
			}
			catch(DllNotFoundException)
			{
				return false;
			}
			catch(EntryPointNotFoundException)
			{
				return false;
			}
			catch(MissingMethodException)
			{
				return false;
			}
		}

		/// <summary>
		/// Copies the CE structure into the platform-neutral OsVersionInfo through Set.
		/// lpVersionInfo is assigned even when the call fails, so the returned bool must be checked
		/// first.
		/// </summary>
		public override bool GetVersionEx(out WinSys.OsVersionInfo lpVersionInfo)
		{
			WinSys.OSVERSIONINFO_CE v = new WinSys.OSVERSIONINFO_CE();
			bool ret = _GetVersionEx(v);
			lpVersionInfo = new WinSys.OsVersionInfo();
			lpVersionInfo.Set(v);
			return ret;
		}

		/// <summary>
		/// Uses the same 512-character buffer and trimming as the desktop version: a return of 25
		/// yields buffer.Substring(0, 25), and a return of 0 yields an empty string.
		/// </summary>
		public override int FormatMessageSimple(int dwFlags,
			IntPtr lpSource, int dwMessageId, int dwLanguageId,
			out string lpBuffer)
		{
			string buffer = new string(' ', 512);
			int ret = _FormatMessage(dwFlags, lpSource, dwMessageId,
				dwLanguageId, buffer, 512);
			if(ret == 0)
			{
				Marshal.GetLastWin32Error();
			}
			lpBuffer = buffer.Substring(0, ret);
			return ret;
		}

		/// <summary>
		/// Passes straight through; callers compare the result against INVALID_HANDLE_VALUE to
		/// detect failure.
		/// </summary>
		public override IntPtr CreateFile(
			string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes, IntPtr hTemplateFile)
		{
			return _CreateFile(lpFileName, dwDesiredAccess,
				dwShareMode, lpSecurityAttributes, dwCreationDisposition,
				dwFlagsAndAttributes, hTemplateFile);
		}

		public override bool CloseHandle(IntPtr hObject)
		{
			return _CloseHandle(hObject);
		}

		public override bool WriteFile(IntPtr hFile, byte[] lpBuffer,
			uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten,
			IntPtr lpOverlapped)
		{
			return _WriteFile(hFile, lpBuffer,
				nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped);
		}

		public override bool ReadFile(IntPtr hFile, byte[] lpBuffer,
			uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead,
			IntPtr lpOverlapped)
		{
			return _ReadFile(hFile, lpBuffer,
				nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
		}

		public override bool FlushFileBuffers(IntPtr hFile)
		{
			return _FlushFileBuffers(hFile);
		}

		public override IntPtr LoadLibrary(string lpLibFileName)
		{
			return _LoadLibrary(lpLibFileName);
		}

		public override IntPtr GetModuleHandle(string lpModuleName)
		{
			return _GetModuleHandle(lpModuleName);
		}

		public override bool FreeLibrary(IntPtr hLibModule)
		{
			return _FreeLibrary(hLibModule);
		}

		public override IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
		{
			return _GetProcAddress(hModule, lpProcName);
		}

		/// <summary>
		/// CE serial device names end in a colon, so port 2 gives "COM2:".
		/// </summary>
		protected override string GetCommDeviceFileName(int portNumber)
		{
			return string.Format("COM{0}:", portNumber);
		}

		public override bool GetCommState(IntPtr hFile, ref WinSys.DCB lpDCB)
		{
			return _GetCommState(hFile, lpDCB);
		}

		public override bool SetCommState(IntPtr hFile, WinSys.DCB lpDCB)
		{
			return _SetCommState(hFile, lpDCB);
		}

		public override bool SetCommMask(IntPtr hFile, uint dwEvtMask)
		{
			return _SetCommMask(hFile, dwEvtMask);
		}

		public override bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue)
		{
			return _SetupComm(hFile, dwInQueue, dwOutQueue);
		}

		public override bool SetCommTimeouts(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts)
		{
			return _SetCommTimeouts(hFile, ref lpCommTimeouts);
		}

		public override bool GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts)
		{
			return _GetCommTimeouts(hFile, out lpCommTimeouts);
		}

		public override bool ClearCommError(IntPtr hFile, out uint lpErrors, out WinSys.COMSTAT lpStat)
		{
			return _ClearCommError(hFile, out lpErrors, out lpStat);
		}

		/// <summary>
		/// dwFlags chooses which queues and pending operations to discard, and is forwarded
		/// unchecked.
		/// </summary>
		public override bool PurgeComm(IntPtr hFile, uint dwFlags)
		{
			return _PurgeComm(hFile, dwFlags);
		}

		public override bool EscapeCommFunction(IntPtr hFile, uint dwFunc)
		{
			return _EscapeCommFunction(hFile, dwFunc);
		}

		public override bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat)
		{
			return _GetCommModemStatus(hFile, out lpModemStat);
		}

		/// <summary>
		/// Break stays on until ClearCommBreak is called on the same handle, so the two calls must
		/// be paired.
		/// </summary>
		public override bool SetCommBreak(IntPtr hFile)
		{
			return _SetCommBreak(hFile);
		}

		public override bool ClearCommBreak(IntPtr hFile)
		{
			return _ClearCommBreak(hFile);
		}

		/// <summary>
		/// Returns zero on failure; the handle must later be released through HeapDestroy.
		/// </summary>
		public override IntPtr HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize)
		{
			return _HeapCreate(flOptions, dwInitialSize, dwMaximumSize);
		}

		public override bool HeapDestroy(IntPtr hHeap)
		{
			return _HeapDestroy(hHeap);
		}

		public override IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes)
		{
			return _HeapAlloc(hHeap, dwFlags, dwBytes);
		}

		public override bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem)
		{
			return _HeapFree(hHeap, dwFlags, lpMem);
		}

		/// <summary>
		/// Null arrays count as zero bytes. For example, a null input with a 16-byte output buffer
		/// calls the native ExtEscape with cbInput 0 and cbOutput 16.
		/// </summary>
		public override int ExtEscape(IntPtr hdc, int nEscape, byte [] lpszInData, byte [] lpszOutData)
		{
			int szOut = 0;
			int szIn = 0;
			if(lpszOutData != null)
				szOut = lpszOutData.Length;
			if(lpszInData != null)
				szIn = lpszInData.Length;
			return _ExtEscape(hdc, nEscape, szIn, lpszInData, szOut, lpszOutData);
		}

		public override bool LogonUser(string lpszUsername,
			string lpszDomain, string lpszPassword, WinSys.LogonType dwLogonType,
			WinSys.LogonProvider dwLogonProvider, ref IntPtr phToken)
		{
			throw new NotImplementedException("The method \"LogonUser\" is not implemented.");
		}

		public override bool DuplicateToken(IntPtr ExistingTokenHandle,
			WinSys.SecurityImpersonationLevel SECURITY_IMPERSONATION_LEVEL,
			ref IntPtr DuplicateTokenHandle )
		{
			throw new NotImplementedException("The method \"DuplicateToken\" is not implemented.");
		}
	}
}
