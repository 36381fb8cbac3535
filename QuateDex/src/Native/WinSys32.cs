/*
 * Implements the WinSys operations for desktop Windows by binding each one to a same-named export
 * of kernel32.dll, gdi32.dll or advapi32.dll through P/Invoke. Each public override forwards its
 * arguments to a private extern whose name starts with an underscore, and returns the native
 * result unchanged. Version lookup, message formatting, escape buffer sizing, COM port naming and
 * the enum casts for logon are the only places where managed code does extra work. Check probes
 * kernel32 with a harmless call, so a caller can tell whether these bindings load on the current
 * system. The class keeps no state, so any instance behaves like any other.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native
{
	/// <summary>
	/// Summary description for WinSys32.
	/// </summary>
	internal class WinSys32 : WinSys
	{
		/// <summary>
		/// Called only from Check. Its return value is ignored there; what matters is whether the
		/// call binds at all.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="GetVersion", ExactSpelling=true)]
		private static extern int _GetVersion();
		/// <summary>
		/// CharSet.Auto lets the marshaler pick the ANSI or wide export and size the structure's
		/// string field to match. SetLastError keeps the native error code readable through
		/// Marshal.GetLastWin32Error after a false return.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="GetVersionEx", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool _GetVersionEx(
			[In, Out, MarshalAs(UnmanagedType.LPStruct)] WinSys.OSVERSIONINFO lpVersionInfo);
		/// <summary>
		/// The Arguments slot is typed as int, and FormatMessageSimple always passes 0 for it, so
		/// no insertion values are supplied.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="FormatMessage", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int _FormatMessage(
			int dwFlags, IntPtr lpSource, int dwMessageId,
			int dwLanguageId, [In, Out, MarshalAs(UnmanagedType.LPTStr)] string lpBuffer,
			int nSize, int Arguments /*va_list* Arguments*/);
		/// <summary>
		/// On failure the returned handle is INVALID_HANDLE_VALUE, not zero, so callers must
		/// compare against that value and then read the error through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _CreateFile(
			string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes, IntPtr hTemplateFile);
		[DllImport("kernel32.dll", EntryPoint="CloseHandle", ExactSpelling=true, SetLastError=true)]
		private static extern bool _CloseHandle(IntPtr hObject);
		/// <summary>
		/// The managed byte array is pinned only while the call runs, so these read and write
		/// declarations suit synchronous I/O where lpOverlapped is IntPtr.Zero.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="WriteFile", ExactSpelling=true, SetLastError=true)]
		private static extern bool _WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
		[DllImport("kernel32.dll", EntryPoint="ReadFile", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ReadFile(IntPtr hFile, byte[] lpBuffer,uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
		[DllImport("kernel32.dll", EntryPoint="FlushFileBuffers", ExactSpelling=true, SetLastError=true)]
		private static extern bool _FlushFileBuffers(IntPtr hFile);
		[DllImport("kernel32.dll", EntryPoint="LoadLibrary", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _LoadLibrary(
			string lpLibFileName);
		[DllImport("kernel32.dll", EntryPoint="GetModuleHandle", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr _GetModuleHandle(
					string lpLibFileName);
		[DllImport("kernel32.dll", EntryPoint="FreeLibrary", ExactSpelling=true, SetLastError=true)]
		private static extern bool _FreeLibrary (IntPtr hLibModule);
		/// <summary>
		/// The kernel32 GetProcAddress takes only an ANSI name, so lpProcName is marshaled
		/// explicitly as LPStr whatever the character set.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr _GetProcAddress(IntPtr hModule,
			[MarshalAs(UnmanagedType.LPStr)] string lpProcName);
		/// <summary>
		/// Marked In, Out because the native call fills the structure; SetCommState below only
		/// reads it and is marked In.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="GetCommState", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommState(
			IntPtr hFile, [In, Out, MarshalAs(UnmanagedType.LPStruct)] WinSys.sysDCB lpDCB);
		[DllImport("kernel32.dll", EntryPoint="SetCommState", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommState(
			IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] WinSys.sysDCB lpDCB);
		[DllImport("kernel32.dll", EntryPoint="SetCommMask", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommMask(
			IntPtr hFile, uint dwEvtMask);
		[DllImport("kernel32.dll", EntryPoint="SetupComm", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetupComm(
			IntPtr hFile, uint dwInQueue, uint dwOutQueue);
		/// <summary>
		/// Timeouts travel as ref or out parameters, so the managed COMMTIMEOUTS layout must match
		/// the native structure field for field.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="SetCommTimeouts", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommTimeouts(IntPtr hFile, ref WinSys.COMMTIMEOUTS lpCommTimeouts);
		[DllImport("kernel32.dll", EntryPoint="GetCommTimeouts", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts);
		/// <summary>
		/// Reports the port's pending error flags in lpErrors, resets them, and fills COMSTAT with
		/// the port status.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="ClearCommError", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ClearCommError(IntPtr hFile,
			out uint lpErrors, out WinSys.COMSTAT lpStat);
		[DllImport("kernel32.dll", EntryPoint="PurgeComm", ExactSpelling=true, SetLastError=true)]
		private static extern bool _PurgeComm(IntPtr hFile, uint dwFlags);
		[DllImport("kernel32.dll", EntryPoint="EscapeCommFunction", ExactSpelling=true, SetLastError=true)]
		private static extern bool _EscapeCommFunction(IntPtr hFile, uint dwFunc);
		[DllImport("kernel32.dll", EntryPoint="GetCommModemStatus", ExactSpelling=true, SetLastError=true)]
		private static extern bool _GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
		[DllImport("kernel32.dll", EntryPoint="SetCommBreak", ExactSpelling=true, SetLastError=true)]
		private static extern bool _SetCommBreak(IntPtr hFile);
		[DllImport("kernel32.dll", EntryPoint="ClearCommBreak", ExactSpelling=true, SetLastError=true)]
		private static extern bool _ClearCommBreak(IntPtr hFile);
		/// <summary>
		/// A heap from HeapCreate is released with HeapDestroy, and each block from HeapAlloc is
		/// released with HeapFree on the same heap handle.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="HeapCreate", ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr _HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
		[DllImport("kernel32.dll", EntryPoint="HeapDestroy", ExactSpelling=true, SetLastError=true)]
		private static extern bool _HeapDestroy(IntPtr hHeap);
		[DllImport("kernel32.dll", EntryPoint="HeapAlloc", ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr _HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
		[DllImport("kernel32.dll", EntryPoint="HeapFree", ExactSpelling=true, SetLastError=true)]
		private static extern bool _HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
		/// <summary>
		/// cbInput and cbOutput are byte counts that must agree with the arrays; ExtEscape below
		/// derives them from the array lengths.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint="ExtEscape", ExactSpelling=true, SetLastError=true)]
		private static extern int _ExtEscape(IntPtr hdc, int nEscape, int cbInput, byte[] lpszInData, int cbOutput, byte[] lpszOutData);
		/// <summary>
		/// phToken is passed by ref so the native call can write the new token handle into the
		/// caller's variable. The logon type and provider are plain ints here, cast from enums by
		/// LogonUser below.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="LogonUser", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool _LogonUser(
			string lpszUsername,
			string lpszDomain,
			string lpszPassword,
			int dwLogonType,
			int dwLogonProvider,
			ref IntPtr phToken);
		[DllImport("advapi32.dll", EntryPoint="DuplicateToken", ExactSpelling=true, CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool _DuplicateToken(IntPtr ExistingTokenHandle,
			int SECURITY_IMPERSONATION_LEVEL,
			ref IntPtr DuplicateTokenHandle );

		internal WinSys32()
		{
		}

		/// <summary>
		/// Returns true when kernel32.dll and its GetVersion export can be bound. It returns false
		/// when the DLL, the entry point or the method binding is missing; any other exception
		/// propagates to the caller.
		/// </summary>
		internal static bool Check()
		{
			try
			{
				_GetVersion();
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
		/// Fills a fresh native OSVERSIONINFO and copies it into the platform-neutral OsVersionInfo
		/// through Set. lpVersionInfo is assigned even when the native call fails, so callers must
		/// check the returned bool before trusting its fields.
		/// </summary>
		public override bool GetVersionEx(out WinSys.OsVersionInfo lpVersionInfo)
		{
			WinSys.OSVERSIONINFO v = new WinSys.OSVERSIONINFO();
			bool ret = _GetVersionEx(v);
			lpVersionInfo = new WinSys.OsVersionInfo();
			lpVersionInfo.Set(v);
			return ret;
		}

		/// <summary>
		/// Reserves a 512-character buffer and trims it to the count the call returns. A return of
		/// 40 yields buffer.Substring(0, 40); a return of 0 yields an empty string.
		/// </summary>
		public override int FormatMessageSimple(int dwFlags,
			IntPtr lpSource, int dwMessageId, int dwLanguageId,
			out string lpBuffer)
		{
			string buffer = new string(' ', 512);
			int ret = _FormatMessage(dwFlags, lpSource, dwMessageId,
				dwLanguageId, buffer, 512, 0);
			lpBuffer = buffer.Substring(0, ret);
			return ret;
		}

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
		/// Desktop ports are named without a trailing colon and in the device namespace, so port 3
		/// gives "\\.\COM3" and ports from 10 up open too; the CE class appends a colon.
		/// </summary>
		protected override string GetCommDeviceFileName(int portNumber)
		{
			return string.Format(@"\\.\COM{0}", portNumber);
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

		public override bool PurgeComm(IntPtr hFile, uint dwFlags)
		{
			return _PurgeComm(hFile, dwFlags);
		}

		/// <summary>
		/// dwFunc selects a line action, such as setting or clearing DTR or RTS, and is forwarded
		/// without checks.
		/// </summary>
		public override bool EscapeCommFunction(IntPtr hFile, uint dwFunc)
		{
			return _EscapeCommFunction(hFile, dwFunc);
		}

		public override bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat)
		{
			return _GetCommModemStatus(hFile, out lpModemStat);
		}

		/// <summary>
		/// The line stays in the break state until ClearCommBreak is called on the same handle, so
		/// the two calls must be paired.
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
		/// Derives cbInput and cbOutput from the array lengths and treats a null array as zero
		/// bytes. For example, an 8-byte input with a null output calls the native ExtEscape with
		/// cbInput 8 and cbOutput 0.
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

		/// <summary>
		/// Casts the enums to the int values advapi32 expects. On success phToken holds a token
		/// handle that the caller must close with CloseHandle.
		/// </summary>
		public override bool LogonUser(string lpszUsername,
			string lpszDomain, string lpszPassword, WinSys.LogonType dwLogonType,
			WinSys.LogonProvider dwLogonProvider, ref IntPtr phToken)
		{
			return _LogonUser(lpszUsername, lpszDomain, lpszPassword,
				(int)dwLogonType, (int)dwLogonProvider, ref phToken);
		}

		/// <summary>
		/// Casts the impersonation level enum to int. The new handle written into
		/// DuplicateTokenHandle is separate from ExistingTokenHandle, so both need closing.
		/// </summary>
		public override bool DuplicateToken(IntPtr ExistingTokenHandle,
			WinSys.SecurityImpersonationLevel SECURITY_IMPERSONATION_LEVEL,
			ref IntPtr DuplicateTokenHandle )
		{
			return _DuplicateToken(ExistingTokenHandle, (int)SECURITY_IMPERSONATION_LEVEL,
				ref DuplicateTokenHandle);
		}
	}
}
