/*
 * Binds the abstract WinSys operations to kernel32.dll on desktop Windows. Each static extern
 * import declares one native entry point, and each public override passes its arguments straight
 * to the matching import and returns the native result unchanged. Check reports whether kernel32
 * can be called at all by catching the exceptions thrown when an import cannot be bound. Only
 * GetVersionEx, FormatMessageSimple and GetCommDeviceFileName do work of their own: copying a
 * native version record, trimming a preallocated text buffer and building a device path. Native
 * failures come back as false, zero or an invalid handle rather than as exceptions.
 */
namespace QuateDex.Native {
    using System;
    using System.Runtime.InteropServices;

    internal class WinSys32:WinSys {

        /// <summary>
        /// GetVersion is the only import here without SetLastError, because Check only needs to
        /// know whether the call binds, not why it failed.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling=true, EntryPoint="GetVersion")]
        static extern int _GetVersion();

        /// <summary>
        /// OSVERSIONINFO is passed as a pointer to a class marked In and Out, so the native call
        /// fills the fields of the object the caller created.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, EntryPoint="GetVersionEx", SetLastError=true)]
        static extern bool _GetVersionEx([In, Out, MarshalAs(UnmanagedType.LPStruct)] OSVERSIONINFO lpVersionInfo);

    	/// <summary>
    	/// Imports with CharSet.Auto and no ExactSpelling let the runtime choose the A or W export
    	/// for the platform's character width. The ones with ExactSpelling bind only the plain
    	/// name, which suits calls that take no strings.
    	/// </summary>
    	[DllImport("kernel32.dll", CharSet=CharSet.Auto, EntryPoint="FormatMessage", SetLastError=true)]
    	static extern int _FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, [In, Out, MarshalAs(UnmanagedType.LPTStr)] string lpBuffer, int nSize);
    	
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, EntryPoint="CreateFile", SetLastError=true)]
        static extern IntPtr _CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    
    	/// <summary>
    	/// SetLastError=true makes the runtime save the native error code, so after a wrapper
    	/// returns false or a null handle, Marshal.GetLastWin32Error gives the reason.
    	/// </summary>
    	[DllImport("kernel32.dll", EntryPoint="CloseHandle", ExactSpelling=true, SetLastError=true)]
    	static extern bool _CloseHandle(IntPtr hObject);
    	
    	[DllImport("kernel32.dll", EntryPoint="WriteFile", ExactSpelling=true, SetLastError=true)]
    	static extern bool _WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
    
    	[DllImport("kernel32.dll", EntryPoint="ReadFile", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
    	
    	[DllImport("kernel32.dll", EntryPoint="FlushFileBuffers", ExactSpelling=true, SetLastError=true)]
    	static extern bool _FlushFileBuffers(IntPtr hFile);
    
    	[DllImport("kernel32.dll", CharSet=CharSet.Auto, EntryPoint="LoadLibrary", SetLastError=true)]
    	static extern IntPtr _LoadLibrary(string lpLibFileName);
        
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, EntryPoint="GetModuleHandle", SetLastError=true)]
        static extern IntPtr _GetModuleHandle(string lpLibFileName);
        
        [DllImport("kernel32.dll", EntryPoint="FreeLibrary", ExactSpelling=true, SetLastError=true)]
        static extern bool _FreeLibrary(IntPtr hLibModule);
    
        /// <summary>
        /// The procedure name is always marshalled as an ANSI string, because kernel32 exports
        /// GetProcAddress only in a form that takes narrow names.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, SetLastError=true)]
        static extern IntPtr _GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);
    	
    	/// <summary>
    	/// The device control block is marshalled as a pointer to a class, In and Out for reading,
    	/// so GetCommState writes the port settings into the object passed in.
    	/// </summary>
    	[DllImport("kernel32.dll", EntryPoint="GetCommState", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommState(IntPtr hFile, [In, Out, MarshalAs(UnmanagedType.LPStruct)] sysDCB lpDCB);
    	
    	[DllImport("kernel32.dll", EntryPoint="SetCommState", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommState(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] sysDCB lpDCB);
      	
    	[DllImport("kernel32.dll", EntryPoint="SetCommMask", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommMask(IntPtr hFile, uint dwEvtMask);
    
    	[DllImport("kernel32.dll", EntryPoint="SetupComm", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);
    
    	/// <summary>
    	/// COMMTIMEOUTS goes by ref because the native function takes a pointer to the structure.
    	/// </summary>
    	[DllImport("kernel32.dll", EntryPoint="SetCommTimeouts", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);
    
    	[DllImport("kernel32.dll", EntryPoint="GetCommTimeouts", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommTimeouts(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts);
    
    	/// <summary>
    	/// ClearCommError returns the error flags and the queue status in two out parameters, so
    	/// one call both reads and clears the port's error state.
    	/// </summary>
    	[DllImport("kernel32.dll", EntryPoint="ClearCommError", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ClearCommError(IntPtr hFile, out uint lpErrors, out COMSTAT lpStat);
    	
    	[DllImport("kernel32.dll", EntryPoint="PurgeComm", ExactSpelling=true, SetLastError=true)]
    	static extern bool _PurgeComm(IntPtr hFile, uint dwFlags);
    	
    	[DllImport("kernel32.dll", EntryPoint="EscapeCommFunction", ExactSpelling=true, SetLastError=true)]
    	static extern bool _EscapeCommFunction(IntPtr hFile, uint dwFunc);
    	
    	[DllImport("kernel32.dll", EntryPoint="GetCommModemStatus", ExactSpelling=true, SetLastError=true)]
    	static extern bool _GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
    	
    	[DllImport("kernel32.dll", EntryPoint="SetCommBreak", ExactSpelling=true, SetLastError=true)]
    	static extern bool _SetCommBreak(IntPtr hFile);
    
    	[DllImport("kernel32.dll", EntryPoint="ClearCommBreak", ExactSpelling=true, SetLastError=true)]
    	static extern bool _ClearCommBreak(IntPtr hFile);
    
    	[DllImport("kernel32.dll", EntryPoint="HeapCreate", ExactSpelling=true, SetLastError=true)]
    	static extern IntPtr _HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
    
    	[DllImport("kernel32.dll", EntryPoint="HeapDestroy", ExactSpelling=true, SetLastError=true)]
    	static extern bool _HeapDestroy(IntPtr hHeap);
    
    	[DllImport("kernel32.dll", EntryPoint="HeapAlloc", ExactSpelling=true, SetLastError=true)]
    	static extern IntPtr _HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
    
    	[DllImport("kernel32.dll", EntryPoint="HeapFree", ExactSpelling=true, SetLastError=true)]
    	static extern bool _HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
    
    	
        internal WinSys32() {
        }

        /// <summary>
        /// Returns true when GetVersion can be called, and false when kernel32 or the entry point
        /// is missing. Any other exception still propagates to the caller.
        /// </summary>
        internal static bool Check() {
            try {
            	// The version number is discarded, because only the success of the binding matters
            	// here.
            	_GetVersion();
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
    	/// Copies the native version record into the platform-neutral OsVersionInfo, so callers see
    	/// the same type on desktop and CE.
    	/// </summary>
    	public override bool GetVersionEx(out OsVersionInfo lpVersionInfo) {
            OSVERSIONINFO osVersionInfo = new OSVERSIONINFO();
            bool res = _GetVersionEx(osVersionInfo);
            lpVersionInfo = new OsVersionInfo();
            // Set runs even when the native call returned false, so lpVersionInfo is always
            // assigned. Callers must check res before trusting its fields.
            lpVersionInfo.Set(osVersionInfo);
            return res;
        }
    	
    	public override int FormatMessageSimple(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out string lpBuffer) {
    	    // Preallocates 512 characters and passes the same count as nSize, so the native call
    	    // can never be told there is more room than buf holds.
    	    string buf = new string(' ', 512);
    	    int len = _FormatMessage(dwFlags, lpSource, dwMessageId, dwLanguageId, buf, 512);
    	    // The returned length trims the padding. For example, if the call reports 40
    	    // characters, lpBuffer is the first 40 characters of buf. If the call reports 0,
    	    // nothing is kept.
    	    lpBuffer = buf.Substring(0,len);
    	    return len;
    	}
    	    
        /// <summary>
        /// On failure CreateFile returns the invalid-handle value rather than zero, so callers must
        /// test for that value and not for IntPtr.Zero.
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
        /// A module loaded here stays loaded until FreeLibrary is called on the same handle.
        /// Addresses from GetProcAddress become invalid after that.
        /// </summary>
        public override IntPtr LoadLibrary(string lpLibFileName) {
    	    return _LoadLibrary(lpLibFileName);
    	}
        
        /// <summary>
        /// GetModuleHandle only looks up a module that is already loaded and does not add a
        /// reference, so its handle must not be passed to FreeLibrary.
        /// </summary>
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
        /// The desktop device name has no colon and uses the device namespace, e.g. port 3 gives "\\.\COM3".
        /// </summary>
        protected override string GetCommDeviceFileName(int portNumber) {
            return string.Format(@"\\.\COM{0}", portNumber);
        }
        
    	/// <summary>
    	/// lpDCB is handed on without ref as the sysDCB the import expects, so the reference held
    	/// in the caller's variable is never reassigned here.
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
    	/// The ref applies to this method's own parameter, so the caller's variable is not
    	/// reassigned by the native call.
    	/// </summary>
    	public override bool SetCommTimeouts(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts) {
    	    return _SetCommTimeouts(hFile, ref lpCommTimeouts);
    	}
    
    	public override bool GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts) {
    	    return _GetCommTimeouts(hFile, out lpCommTimeouts);
    	}
    
    	public override bool ClearCommError(IntPtr hFile, out uint lpErrors, out WinSys.COMSTAT lpStat) {
    	    return _ClearCommError(hFile, out lpErrors, out lpStat);
    	}
    	
    	/// <summary>
    	/// dwFlags chooses which queues and pending operations are discarded, and it is passed
    	/// through unchanged.
    	/// </summary>
    	public override bool PurgeComm(IntPtr hFile, uint dwFlags) {
    	    return _PurgeComm(hFile, dwFlags);
    	}
    	
    	/// <summary>
    	/// SetCommBreak and ClearCommBreak must be called as a pair. The line stays in the break
    	/// state until ClearCommBreak runs.
    	/// </summary>
    	public override bool EscapeCommFunction(IntPtr hFile, uint dwFunc) {
    	    return _EscapeCommFunction(hFile, dwFunc);
    	}
    	
    	public override bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat) {
    	    return _GetCommModemStatus(hFile, out lpModemStat);
    	}
    	
    	public override bool SetCommBreak(IntPtr hFile) {
    	    return _SetCommBreak(hFile);
    	}
    
    	public override bool ClearCommBreak(IntPtr hFile) {
    	    return _ClearCommBreak(hFile);
    	}
    
    	/// <summary>
    	/// These heap wrappers forward directly to the native heap. Memory from HeapAlloc must be
    	/// released with HeapFree on the same heap handle, and HeapDestroy releases the whole heap
    	/// at once.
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
