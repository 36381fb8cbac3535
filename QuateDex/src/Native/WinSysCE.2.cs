/*
 * Binds the abstract WinSys operations to coredll.dll for Windows CE, with the same members as the
 * desktop binding. Each extern import names one coredll entry point, and each public override
 * forwards its arguments and returns the native result as is. Check tests whether coredll's
 * GetVersionEx can be bound, so this class can be told apart from the kernel32 one at run time.
 * The CE binding differs from the desktop one in its version record type, in how the
 * GetProcAddress name is marshalled, and in its device-name format. Native failures show up as
 * false, zero or an invalid handle.
 */
namespace QuateDex.Native {
    using System;
    using System.Runtime.InteropServices;

    internal class WinSysCE:WinSys {

        /// <summary>
        /// OSVERSIONINFO_CE is a class passed as a pointer, In and Out, so coredll fills the object
        /// created by the caller.
        /// </summary>
        [DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="GetVersionEx", SetLastError=true)]
        static extern bool _GetVersionEx([In, Out, MarshalAs(UnmanagedType.LPStruct)] OSVERSIONINFO_CE lpVersionInfo);
    
    
    	/// <summary>
    	/// CharSet.Auto with no ExactSpelling lets the runtime bind the export that matches the
    	/// platform's character width. The ExactSpelling imports bind only the exact name.
    	/// </summary>
    	[DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="FormatMessage", SetLastError=true)]
    	static extern int _FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, [In, Out, MarshalAs(UnmanagedType.LPTStr)] string lpBuffer, int nSize);
    	
        [DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="CreateFile", SetLastError=true)]
        static extern IntPtr _CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    
    	/// <summary>
    	/// SetLastError=true on every import here keeps the native error code available through
    	/// Marshal.GetLastWin32Error after a wrapper reports failure.
    	/// </summary>
    	[DllImport("coredll.dll", EntryPoint="CloseHandle", ExactSpelling=true, SetLastError=true)]
    	static extern bool _CloseHandle(IntPtr hObject);
    	
    	[DllImport("coredll.dll", EntryPoint="WriteFile", ExactSpelling=true, SetLastError=true)]
    	static extern bool _WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
    
    	[DllImport("coredll.dll", EntryPoint="ReadFile", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
    	
    	[DllImport("coredll.dll", EntryPoint="FlushFileBuffers", ExactSpelling=true, SetLastError=true)]
    	static extern bool _FlushFileBuffers(IntPtr hFile);
    
    	[DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="LoadLibrary", SetLastError=true)]
    	static extern IntPtr _LoadLibrary(string lpLibFileName);
        
        [DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="GetModuleHandle", SetLastError=true)]
        static extern IntPtr _GetModuleHandle(string lpLibFileName);
        
        [DllImport("coredll.dll", EntryPoint="FreeLibrary", ExactSpelling=true, SetLastError=true)]
        static extern bool _FreeLibrary(IntPtr hLibModule);
    
        /// <summary>
        /// Unlike the kernel32 binding, this import has no fixed ANSI marshalling for the procedure
        /// name. It uses CharSet.Auto, so the name is marshalled in the platform's default width.
        /// </summary>
        [DllImport("coredll.dll", CharSet=CharSet.Auto, EntryPoint="GetProcAddress", SetLastError=true)]
        static extern IntPtr _GetProcAddress(IntPtr hModule, string lpProcName);
    
    	/// <summary>
    	/// The device control block is passed by pointer as a class marked In and Out, so
    	/// GetCommState writes the current port settings into it.
    	/// </summary>
    	[DllImport("coredll.dll", EntryPoint="GetCommState", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommState(IntPtr hFile, [In, Out, MarshalAs(UnmanagedType.LPStruct)] sysDCB lpDCB);
    	
    	[DllImport("coredll.dll", EntryPoint="SetCommState", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommState(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] sysDCB lpDCB);
      	
    	[DllImport("coredll.dll", EntryPoint="SetCommMask", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommMask(IntPtr hFile, uint dwEvtMask);
    
    	[DllImport("coredll.dll", EntryPoint="SetupComm", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);
    
    	/// <summary>
    	/// COMMTIMEOUTS goes by ref because coredll expects a pointer to the structure for both
    	/// reading and writing.
    	/// </summary>
    	[DllImport("coredll.dll", EntryPoint="SetCommTimeouts", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);
    
    	[DllImport("coredll.dll", EntryPoint="GetCommTimeouts", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommTimeouts(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts);
    
    	[DllImport("coredll.dll", EntryPoint="ClearCommError", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ClearCommError(IntPtr hFile, out uint lpErrors, out COMSTAT lpStat);
    	
    	[DllImport("coredll.dll", EntryPoint="PurgeComm", ExactSpelling=true, SetLastError=true)]
    	static extern bool _PurgeComm(IntPtr hFile, uint dwFlags);
    	
    	[DllImport("coredll.dll", EntryPoint="EscapeCommFunction", ExactSpelling=true, SetLastError=true)]
    	static extern bool _EscapeCommFunction(IntPtr hFile, uint dwFunc);
    	
    	[DllImport("coredll.dll", EntryPoint="GetCommModemStatus", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
    	
    	[DllImport("coredll.dll", EntryPoint="SetCommBreak", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommBreak(IntPtr hFile);
    
    	[DllImport("coredll.dll", EntryPoint="ClearCommBreak", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ClearCommBreak(IntPtr hFile);
    
    	[DllImport("coredll.dll", EntryPoint="HeapCreate", ExactSpelling=true, SetLastError=true)]
    	static extern IntPtr _HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
    
    	[DllImport("coredll.dll", EntryPoint="HeapDestroy", ExactSpelling=true, SetLastError=true)]
    	static extern bool _HeapDestroy(IntPtr hHeap);
    
    	[DllImport("coredll.dll", EntryPoint="HeapAlloc", ExactSpelling=true, SetLastError=true)]
    	static extern IntPtr _HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
    
    	[DllImport("coredll.dll", EntryPoint="HeapFree", ExactSpelling=true, SetLastError=true)]
    	static extern bool _HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
    
       
        /// <summary>
        /// The constructor holds no state, because all native access goes through the static
        /// imports.
        /// </summary>
        internal WinSysCE() {
        }
        
        /// <summary>
        /// Coredll has no GetVersion call, so the probe tries GetVersionEx on a throwaway record
        /// instead. It returns false only when the DLL or the entry point cannot be bound, and
        /// other exceptions still escape.
        /// </summary>
        internal static bool Check() {
            try {
                OSVERSIONINFO_CE osv = new OSVERSIONINFO_CE();
        	    // The result is ignored, since a call that binds shows that coredll is present
        	    // whether or not it succeeds.
        	    _GetVersionEx(osv);
                return true;
            }
            catch(DllNotFoundException) {
                return false;
            }
            catch(EntryPointNotFoundException) {
                return false;
            }
            catch(MissingMethodException) {
                return false;
            }
        }
        
        /// <summary>
        /// Converts the CE version record into the shared OsVersionInfo, so callers handle one type
        /// across platforms.
        /// </summary>
        public override bool GetVersionEx(out OsVersionInfo lpVersionInfo) {
            OSVERSIONINFO_CE osVersionInfo = new OSVERSIONINFO_CE();
            bool res = _GetVersionEx(osVersionInfo);
            lpVersionInfo = new OsVersionInfo();
            // lpVersionInfo is filled even when res is false. Only the return value tells whether
            // its fields came from the system.
            lpVersionInfo.Set(osVersionInfo);
            return res;
        }
    	
    	/// <summary>
    	/// buf is a 512-character scratch string whose length matches nSize, so the native side is
    	/// never told it has more room than exists.
    	/// </summary>
    	public override int FormatMessageSimple(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out string lpBuffer) {
    	    string buf = new string(' ', 512);
    	    int len = _FormatMessage(dwFlags, lpSource, dwMessageId, dwLanguageId, buf, 512);
            if (len == 0)
            {
                Marshal.GetLastWin32Error();
            }
    	    // The character count from the call trims the unused spaces. For example, a result of
    	    // 25 keeps the first 25 characters of buf.
    	    lpBuffer = buf.Substring(0,len);
    	    return len;
    	}
    	    
        /// <summary>
        /// A failed CreateFile yields the invalid-handle value, not zero, so that value is the one
        /// to test.
        /// </summary>
        public override IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile) {
            return _CreateFile(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
        }

    	public override bool CloseHandle(IntPtr hObject) {
    	    return _CloseHandle(hObject);
    	}
    
    	public override bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped) {
    	    return _WriteFile(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped);
    	}
    
    	public override bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped) {
    	    return _ReadFile(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
    	}
    
    	public override bool FlushFileBuffers(IntPtr hFile) {
    	    return _FlushFileBuffers(hFile);
    	}
    
        /// <summary>
        /// Each successful LoadLibrary must be balanced by FreeLibrary on the returned handle.
        /// Function pointers taken from it are invalid once it is freed.
        /// </summary>
        public override IntPtr LoadLibrary(string lpLibFileName) {
    	    return _LoadLibrary(lpLibFileName);
    	}
        
        public override IntPtr GetModuleHandle(string lpModuleName) {
    	    return _GetModuleHandle(lpModuleName);
        }
        
        public override bool FreeLibrary(IntPtr hLibModule) {
            return _FreeLibrary(hLibModule);
        }
    
        public override IntPtr GetProcAddress(IntPtr hModule, string lpProcName) {
    	    return _GetProcAddress(hModule, lpProcName);
        }
    	
        /// <summary>
        /// CE names serial devices with a trailing colon and no namespace prefix. For example, port
        /// 1 gives "COM1:".
        /// </summary>
        protected override string GetCommDeviceFileName(int portNumber) {
            return string.Format("COM{0}:", portNumber);
        }
        
    	/// <summary>
    	/// lpDCB is passed on without ref as the sysDCB the import declares, so the caller's
    	/// reference itself is left unchanged.
    	/// </summary>
    	public override bool GetCommState(IntPtr hFile, ref DCB lpDCB) {
    	    return _GetCommState(hFile, lpDCB);
    	}
    	
    	public override bool SetCommState(IntPtr hFile, DCB lpDCB) {
    	    return _SetCommState(hFile, lpDCB);
    	}
    	
    	public override bool SetCommMask(IntPtr hFile, uint dwEvtMask) {
    	    return _SetCommMask(hFile, dwEvtMask);
    	}
    	
    	public override bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue) {
    	    return _SetupComm(hFile, dwInQueue, dwOutQueue);
    	}
    
    	/// <summary>
    	/// ref points at this method's copy of the parameter, so nothing the native call writes
    	/// reaches the caller's variable.
    	/// </summary>
    	public override bool SetCommTimeouts(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts) {
    	    return _SetCommTimeouts(hFile, ref lpCommTimeouts);
    	}
    
    	public override bool GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts) {
    	    return _GetCommTimeouts(hFile, out lpCommTimeouts);
    	}
    
    	/// <summary>
    	/// One call both returns the pending error flags and clears them, along with the queue
    	/// status in lpStat.
    	/// </summary>
    	public override bool ClearCommError(IntPtr hFile, out uint lpErrors, out WinSys.COMSTAT lpStat) {
    	    return _ClearCommError(hFile, out lpErrors, out lpStat);
    	}
    	
    	public override bool PurgeComm(IntPtr hFile, uint dwFlags) {
    	    return _PurgeComm(hFile, dwFlags);
    	}
    	
    	public override bool EscapeCommFunction(IntPtr hFile, uint dwFunc) {
    	    return _EscapeCommFunction(hFile, dwFunc);
    	}
    	
    	public override bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat) {
    	    return _GetCommModemStatus(hFile, out lpModemStat);
    	}
    	
    	/// <summary>
    	/// Break must be ended explicitly. The line stays in the break state from SetCommBreak
    	/// until ClearCommBreak.
    	/// </summary>
    	public override bool SetCommBreak(IntPtr hFile) {
    	    return _SetCommBreak(hFile);
    	}
    
    	public override bool ClearCommBreak(IntPtr hFile) {
    	    return _ClearCommBreak(hFile);
    	}
    
    	/// <summary>
    	/// These heap wrappers forward straight to coredll. Every block from HeapAlloc belongs to
    	/// the heap it came from and must be freed there, and HeapDestroy frees them all.
    	/// </summary>
    	public override IntPtr HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize) {
    	    return _HeapCreate(flOptions, dwInitialSize, dwMaximumSize);
    	}
    
    	public override bool HeapDestroy(IntPtr hHeap) {
    	    return _HeapDestroy(hHeap);
    	}
    
    	public override IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes) {
    	    return _HeapAlloc(hHeap, dwFlags, dwBytes);
    	}
    
    	public override bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem) {
    	    return _HeapFree(hHeap, dwFlags, lpMem);
    	}
    
    }
    
}
