/*
 * Wraps operating system calls for files, serial ports, libraries, heaps, version data, error
 * texts and logon behind one abstract class whose platform subclasses supply the raw calls.
 * Callers get the single instance through Instance, which on first use tries the desktop subclass,
 * then the handheld one, then the Unix one, and caches the result, even when it is null. Most raw calls have a
 * matching method ending in X that calls it and throws WinSysException when it reports failure,
 * while the raw form hands the failure value back to the caller. Nested constant classes, enums
 * and structures carry the values these calls take, and DCB and COMSTAT turn packed bit words into
 * properties that can be read and set one by one.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native
{
    /// <summary>
    /// Abstract Base class for all system calls. two different instances are available, one for desktop systems
    /// the other one for PocketPC / Windows CE.
    /// </summary>
    internal abstract class WinSys
    {
        private const int PASSTHROUGH = 19;

        // singleton
        static WinSys _winsys = null;
        /// <summary>
        /// Records that the platform search has run, kept apart from _winsys so that a null result
        /// is cached as well and the checks are never repeated.
        /// </summary>
        static bool _winsysSearchDone = false;

        static string _netRuntimeVersion;
        /// <summary>
        /// Guards the one-time runtime check in IsCompactFramework; it is set only after the answer
        /// below has been stored.
        /// </summary>
        static bool _netTypeChecked = false;
        /// <summary>
        /// Answer of the runtime check, meaningful only once _netTypeChecked is true; false until
        /// then.
        /// </summary>
        static bool _netTypeCompact = false;

        #region system calls implemented by the platform specific classes
        /// <summary>
        /// creates or opens a file or device
        /// </summary>
        public abstract IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        /// <summary>
        /// closes an open handle
        /// </summary>
        public abstract bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// writes data to a file
        /// </summary>
        public abstract bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
        /// <summary>
        /// reads data from a file
        /// </summary>
        public abstract bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
        /// <summary>
        /// flushes the file buffers
        /// </summary>
        public abstract bool FlushFileBuffers(IntPtr hFile);
        /// <summary>
        /// loads a library
        /// </summary>
        public abstract IntPtr LoadLibrary(string lpLibFileName);
        /// <summary>
        /// retrieves the module handle of a loaded library
        /// </summary>
        public abstract IntPtr GetModuleHandle(string lpModuleName);
        /// <summary>
        /// frees a loaded library
        /// </summary>
        public abstract bool FreeLibrary(IntPtr hLibModule);
        /// <summary>
        /// returns the address of an entry point within a library
        /// </summary>
        public abstract IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        /// <summary>
        /// returns the system file name of the serial port
        /// </summary>
        /// <param name="portNumber">0 = COM1, 1 = COM2, ...</param>
        protected abstract string GetCommDeviceFileName(int portNumber);
        /// <summary>
        /// reads the device config
        /// </summary>
        public abstract bool GetCommState(IntPtr hFile, ref WinSys.DCB lpDCB);
        /// <summary>
        /// sets the device config
        /// </summary>
        public abstract bool SetCommState(IntPtr hFile, WinSys.DCB lpDCB);
        /// <summary>
        /// sets the event types for the communications device
        /// </summary>
        public abstract bool SetCommMask(IntPtr hFile, uint dwEvtMask);
        /// <summary>
        /// configures the internal queues
        /// </summary>
        public abstract bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);
        /// <summary>
        /// sets the serial port timeouts
        /// </summary>
        public abstract bool SetCommTimeouts(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// gets the serial port timeouts
        /// </summary>
        public abstract bool GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// gets and clears the device error state
        /// </summary>
        public abstract bool ClearCommError(IntPtr hFile, out uint lpErrors, out WinSys.COMSTAT lpStat);
        /// <summary>
        /// purges read and write buffers
        /// </summary>
        public abstract bool PurgeComm(IntPtr hFile, uint dwFlags);
        /// <summary>
        /// executes an extended function on the device
        /// </summary>
        public abstract bool EscapeCommFunction(IntPtr hFile, uint dwFunc);
        /// <summary>
        /// gets the status of the modem control register
        /// </summary>
        public abstract bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
        /// <summary>
        /// suspends serial port transmission
        /// </summary>
        public abstract bool SetCommBreak(IntPtr hFile);
        /// <summary>
        /// restores serial port transmission
        /// </summary>
        public abstract bool ClearCommBreak(IntPtr hFile);
        /// <summary>
        /// creates a heap
        /// </summary>
        public abstract IntPtr HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
        /// <summary>
        /// destroys a heap
        /// </summary>
        public abstract bool HeapDestroy(IntPtr hHeap);
        /// <summary>
        /// allocates memory from a heap
        /// </summary>
        public abstract IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
        /// <summary>
        /// frees memory allocated from a heap
        /// </summary>
        public abstract bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
        /// <summary>
        /// passes data to the driver
        /// </summary>
        public abstract int ExtEscape(IntPtr hdc, int nEscape, byte[] lpszInData, byte[] lpszOutData);
        /// <summary>
        /// retrieves the operating system version
        /// </summary>
        public abstract bool GetVersionEx(out WinSys.OsVersionInfo lpVersionInfo);
        /// <summary>
        /// formats a system message
        /// </summary>
        public abstract int FormatMessageSimple(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out string lpBuffer);
        /// <summary>
        /// logs a user on to the system
        /// </summary>
        public abstract bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, WinSys.LogonType dwLogonType, WinSys.LogonProvider dwLogonProvider, ref IntPtr phToken);
        /// <summary>
        /// duplicates an access token
        /// </summary>
        public abstract bool DuplicateToken(IntPtr ExistingTokenHandle, WinSys.SecurityImpersonationLevel SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);
        #endregion

        /// <summary>
        /// Called only from inside the try block of IsCompactFramework, where any exception it
        /// raises is taken to mean the compact runtime.
        /// </summary>
        private static string GetRuntimeVersion()
        {
            // Returns the version text of the running common language runtime; the caller stores
            // it in _netRuntimeVersion.
            return RuntimeEnvironment.GetSystemVersion();
        }

        /// <summary>
        /// true when running on the compact framework
        /// </summary>
        public static bool IsCompactFramework
        {
            get
            {
                // Locks on the WinSys type object, the same lock Instance takes, so the check runs
                // at most once even when several threads read the property at the same time.
                lock (typeof(WinSys)) {
                    // The answer is cached after the first read; later reads skip the runtime
                    // query and return the stored value.
                    if (!_netTypeChecked) {
                        try {
                            // Success of this query is the only test: a runtime that answers is
                            // treated as the full framework.
                            _netRuntimeVersion = GetRuntimeVersion();
                            _netTypeCompact = false;
                        } catch {
                            // Any exception, of any type, classifies the runtime as the compact
                            // framework; no second test is made.
                            _netTypeCompact = true;
                        }
                        // Set after either branch, so a failed query is not retried on later reads
                        // and the answer never changes afterwards.
                        _netTypeChecked = true;
                    }
                }
                // Read after the lock is released; the value is written once, inside the lock,
                // before the checked flag is set.
                return _netTypeCompact;
            }
        }

        /// <summary>
        /// factory method, returns the instance matching the current system or null if none applies
        /// </summary>
        public static WinSys Instance
        {
            get
            {
                // Same type lock as IsCompactFramework; only the first caller to get here performs
                // the platform search.
                lock (typeof(WinSys)) {
                    if (!_winsysSearchDone) {
                        // The flag is set before the checks run, so the search happens once even
                        // if no variant matches or a Check call throws; in those cases every later
                        // read returns null.
                        _winsysSearchDone = true;
                        // The desktop variant is tested first and the handheld test runs only when
                        // it declines, so if both would pass the desktop variant is chosen.
                        if (WinSys32.Check()) {
                            _winsys = new WinSys32();
                        } else if (WinSysCE.Check()) {
                            _winsys = new WinSysCE();
                        } else if (WinSysUnix.Check()) {
                            _winsys = new WinSysUnix();
                        }
                    }
                }
                // May be null when neither variant matched, so callers must test the result before
                // calling through it.
                return _winsys;
            }
        }

        /// <summary>
        /// Class constructor, should only be called from the factory method Instance
        /// </summary>
        protected WinSys()
        {
        }

        /// <summary>
        /// Creates a file, returns handle or throws exception
        /// </summary>
        /// <returns>file handle</returns>
        public IntPtr CreateFileX(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile)
        {
            // Forwards every argument unchanged to the platform implementation chosen by Instance.
            IntPtr hFile = CreateFile(lpFileName,
                dwDesiredAccess,
                dwShareMode,
                lpSecurityAttributes,
                dwCreationDisposition,
                dwFlagsAndAttributes,
                hTemplateFile);

            // CreateFile signals failure with the all-ones handle value, not zero, so this
            // compares with InvalidHandleValue; a zero handle is treated as success.
            if (hFile == WinSys.InvalidHandleValue) {
                // The message names the file or device that could not be opened.
                throw new WinSysException(
                    String.Format("CreateFile({0})", lpFileName));
            }

            // Reaching here means the handle is valid and now belongs to the caller, who releases
            // it with CloseHandle or CloseHandleX.
            return hFile;
        }

        /// <summary>
        /// Closes an opened system handle. Where appropriate () close is the better pattern then
        /// calling CloseHandleX(), but if you don't like exceptions this method is available, too.
        /// </summary>
        /// <param name="hObject">handle to object</param>
        public void CloseHandleX(IntPtr hObject)
        {
            // Throws only on a false return; the numeric handle value is formatted into the
            // message so the failing handle can be identified.
            if (!CloseHandle(hObject)) {
                throw new WinSysException(String.Format("CloseHandle({0})", hObject));
            }
        }

        /// <summary>
        /// Writes data to a file
        /// </summary>
        /// <param name="hFile">handle to file</param>
        /// <param name="lpBuffer">data to be written to file</param>
        /// <param name="nNumberOfBytesToWrite">number of bytes to write</param>
        /// <param name="lpNumberOfBytesWritten">number of bytes that were actually written</param>
        /// <param name="lpOverlapped">not used always supply IntPtr.Zero</param>
        public void WriteFileX(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten,
            IntPtr lpOverlapped)
        {
            // A true result does not mean every byte went out: when serial write timeouts expire
            // the call still succeeds with a smaller count, so callers must compare
            // lpNumberOfBytesWritten with nNumberOfBytesToWrite.
            if (!WriteFile(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped)) {
                // Only a false return throws; a short write does not.
                throw new WinSysException("Write file");
            }
        }

        /// <summary>
        /// Reads fata from a file
        /// </summary>
        /// <param name="hFile">file handle</param>
        /// <param name="lpBuffer">buffer to receive data</param>
        /// <param name="nNumberOfBytesToRead">number of bytes to read</param>
        /// <param name="lpNumberOfBytesRead">number of bytes actually read</param>
        /// <param name="lpOverlapped">not used. always supply IntPtr.Zero</param>
        public void ReadFileX(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            IntPtr lpOverlapped)
        {
            // A read that ends on a serial timeout likewise returns true with fewer bytes,
            // possibly zero, so a zero count is a normal result and not an exception.
            if (!ReadFile(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped)) {
                // Only a false return from the raw call reaches this throw.
                throw new WinSysException("Read file");
            }
        }

        /// <summary>
        /// flush read and write file buffers
        /// </summary>
        /// <param name="hFile">file handle</param>
        public void FlushFileBuffersX(IntPtr hFile)
        {
            // On a serial handle the flush waits until queued output has been transmitted, so it
            // can block for as long as the line takes to send that data.
            if (!FlushFileBuffers(hFile)) {
                throw new WinSysException("Flush file");
            }
        }

        /// <summary>
        /// Loads a specified library/dll. Library filename must not contain path part
        /// </summary>
        /// <param name="lpLibFileName">library to load</param>
        /// <returns>module handle of located dll</returns>
        public IntPtr LoadLibraryX(string lpLibFileName)
        {
            // The raw call returns zero on failure, not the invalid-handle value, so this wrapper
            // tests IntPtr.Zero rather than InvalidHandleValue.
            IntPtr hLibModule = LoadLibrary(lpLibFileName);

            if (IntPtr.Zero.Equals(hLibModule)) {
                // The message carries the library name; each successful load raises the library's
                // reference count and is matched by one FreeLibraryX.
                throw new WinSysException(
                    string.Format("Failed to load library '{0}'", lpLibFileName));
            }

            return hLibModule;
        }

        /// <summary>
        /// retrieve module handle of a loaded library. Library filename must not contain path part
        /// </summary>
        /// <param name="lpModuleName">module to locate</param>
        /// <returns>module handle of located dll</returns>
        public IntPtr GetModuleHandleX(string lpModuleName)
        {
            // Only finds a module already loaded in the process; unlike LoadLibraryX it neither
            // loads the module nor adds a reference to it.
            IntPtr hLibModule = GetModuleHandle(lpModuleName);

            if (IntPtr.Zero.Equals(hLibModule)) {
                // Zero here means no module of that name is loaded in the process at the moment of
                // the call.
                throw new WinSysException(
                    string.Format("Failed to get library handle for '{0}'", lpModuleName));
            }


            return hLibModule;
        }

        /// <summary>
        /// Free a loaded library.
        /// </summary>
        /// <param name="hLibModule">module to free.</param>
        public void FreeLibraryX(IntPtr hLibModule)
        {
            // Removes one reference; the module stays mapped until every load made on it has been
            // matched by a free.
            if (!FreeLibrary(hLibModule)) {
                throw new WinSysException("Failed to free library.");
            }
        }

        /// <summary>
        /// Returns the address of an entry point within the library.
        /// </summary>
        /// <param name="hModule">module to search the entry point</param>
        /// <param name="lpProcName">a IntPtr that points to a null terminated string that specifies the function name or the function's ordinal value.</param>
        /// <returns>pointer to entry point</returns>
        public IntPtr GetProcAddressX(IntPtr hModule, string lpProcName)
        {
            // Zero means the name was not found in that module; the lookup uses the name exactly
            // as given.
            IntPtr hEntryPoint = GetProcAddress(hModule, lpProcName);
            if (IntPtr.Zero.Equals(hEntryPoint)) {
                throw new WinSysException(
                    String.Format("Failed to dll entry point '{0}'", lpProcName));
            }
            // The address is valid only while the module stays loaded; after the last reference is
            // released with FreeLibraryX it no longer points at code.
            return hEntryPoint;
        }


        /// <summary>
        /// open system device
        /// </summary>
        /// <param name="portNumber">0 = COM1, 1 = COM2, ...</param>
        /// <returns>opended file desciptor</returns>
        public IntPtr OpenCommDevice(int portNumber)
        {
            // Opens for both reading and writing with share mode 0, so no other handle can open
            // the port while this one is held, and OPEN_EXISTING (3) fails for a port that does
            // not exist instead of creating anything. No flags are passed, so I/O on the handle is
            // synchronous. Failure returns InvalidHandleValue rather than throwing. The device
            // name comes from the shared instance in _winsys, not from this object, so Instance
            // must already have produced an instance.
            return CreateFile(
                _winsys.GetCommDeviceFileName(portNumber),
                WinSys.FileAccess.GENERIC_READ | WinSys.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                (uint)WinSys.FileCreate.OPEN_EXISTING,
                0,
                IntPtr.Zero);
        }

        /// <summary>
        /// open system device, raises exception on error
        /// </summary>
        /// <param name="portNumber">0 = COM1, 1 = COM2, ...</param>
        /// <returns>opended file desciptor</returns>
        public IntPtr OpenCommDeviceX(int portNumber)
        {
            // Same arguments as OpenCommDevice, but routed through CreateFileX, so a failed open
            // throws with the device name in the message instead of returning InvalidHandleValue.
            return CreateFileX(
                _winsys.GetCommDeviceFileName(portNumber),
                WinSys.FileAccess.GENERIC_READ | WinSys.FileAccess.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                (uint)WinSys.FileCreate.OPEN_EXISTING,
                0,
                IntPtr.Zero);
        }

        /// <summary>
        /// read device config
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="lpDCB">dcb structure</param>
        public void GetCommStateX(IntPtr hFile, ref WinSys.DCB lpDCB)
        {
            // Typical use is read, change a few fields, then SetCommStateX, so the flag bits that
            // the DCB properties do not cover keep the values the device reported.
            if (!GetCommState(hFile, ref lpDCB)) {
                throw new WinSysException("Serial port GetCommState");
            }
        }

        /// <summary>
        /// set device config
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="lpDCB">dcb structure</param>
        public void SetCommStateX(IntPtr hFile, WinSys.DCB lpDCB)
        {
            // The whole structure is applied in one call; a setting the driver rejects, such as an
            // unsupported baud rate or byte size, makes this throw.
            if (!SetCommState(hFile, lpDCB)) {
                throw new WinSysException("Serial port SetCommState");
            }
        }

        /// <summary>
        /// sets the event types for the communications device.
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="dwEvtMask">device events to enable</param>
        public void SetCommMaskX(IntPtr hFile, uint dwEvtMask)
        {
            // Example: EV_RXCHAR | EV_ERR gives 0x0081, enabling notice of received characters and
            // line errors; a mask of 0 disables all events.
            if (!SetCommMask(hFile, dwEvtMask)) {
                throw new WinSysException("Serial port SetCommMask");
            }
        }

        /// <summary>
        /// configure internal queue
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="dwInQueue">size of read buffer</param>
        /// <param name="dwOutQueue">size of write buffer</param>
        public void SetupCommX(IntPtr hFile, uint dwInQueue, uint dwOutQueue)
        {
            // Queue sizes are in bytes and act as a recommendation to the driver, which may choose
            // different sizes.
            if (!SetupComm(hFile, dwInQueue, dwOutQueue)) {
                throw new WinSysException("Serial port SetupComm");
            }
        }

        /// <summary>
        /// set serial port timeout values
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="lpCommTimeouts">struct of communication timeouts</param>
        public void SetCommTimeoutsX(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts)
        {
            // Passed by value; the new timeouts apply to reads and writes started after this call.
            if (!SetCommTimeouts(hFile, lpCommTimeouts)) {
                throw new WinSysException("Serial port SetCommTimeouts");
            }
        }

        /// <summary>
        /// get serial port timout settings
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="lpCommTimeouts">struct of communication timeouts</param>
        public void GetCommTimeoutsX(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts)
        {
            // Useful to save the current timeouts before SetCommTimeoutsX and restore them later
            // with the saved structure.
            if (!GetCommTimeouts(hFile, out lpCommTimeouts)) {
                throw new WinSysException("Serial port GetCommTimeouts");
            }
        }

        /// <summary>
        /// get device state information
        /// </summary>
        /// <param name="hFile">handle to anything</param>
        /// <param name="lpError">bitfield of communications error</param>
        /// <param name="lpStat">status struct</param>
        public void ClearCommErrorX(IntPtr hFile, out uint lpError, out WinSys.COMSTAT lpStat)
        {
            // Besides reporting, the call resets the device error state; when fAbortOnError is
            // set, reads and writes keep failing until this is called. lpError holds CommError
            // bits, for example 0x0008 for a framing error, and lpStat gives the queue counts and
            // hold flags.
            if (!ClearCommError(hFile, out lpError, out lpStat)) {
                throw new WinSysException("Serial port ClearCommError");
            }
        }

        /// <summary>
        /// purge read and write buffers
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="dwFlags">action to take, see Purge</param>
        public void PurgeCommX(IntPtr hFile, uint dwFlags)
        {
            // Example: PURGE_RXCLEAR | PURGE_TXCLEAR is 0x000C and empties both queues without
            // sending their contents; adding the abort bits also ends reads and writes that are in
            // progress.
            if (!PurgeComm(hFile, dwFlags)) {
                throw new WinSysException("Serial port PurgeComm");
            }
        }

        /// <summary>
        /// clears high speed modem dtr signal
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="dwFunc">function code</param>
        public void EscapeCommFunctionX(IntPtr hFile, uint dwFunc)
        {
            // dwFunc is unsigned while EscapeComm is an int enum, so callers cast, for example
            // (uint)EscapeComm.SETDTR is 5; any EscapeComm code is accepted here, not only the DTR
            // ones.
            if (!EscapeCommFunction(hFile, dwFunc)) {
                throw new WinSysException("Serial port EscapeCommFunction");
            }
        }

        /// <summary>
        /// get status of modem control register
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        /// <param name="lpModemStat">bit status of modem control register</param>
        public void GetCommModemStatusX(IntPtr hFile, out uint lpModemStat)
        {
            // The result is a mask of ModemStatus bits, for example 0x0030 when both CTS and DSR
            // are on and ring and carrier detect are off.
            if (!GetCommModemStatus(hFile, out lpModemStat)) {
                throw new WinSysException("Serial port GetCommModemStatus");
            }
        }

        /// <summary>
        /// suspends serial port transmission
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        public void SetCommBreakX(IntPtr hFile)
        {
            // The line stays in break state until ClearCommBreakX is called, so the two calls are
            // used in pairs.
            if (!SetCommBreak(hFile)) {
                throw new WinSysException("Serial port SetCommBreak");
            }
        }

        /// <summary>
        /// restore serial port transmission
        /// </summary>
        /// <param name="hFile">handle to communication device</param>
        public void ClearCommBreakX(IntPtr hFile)
        {
            // Resumes transmission after SetCommBreakX; bytes queued meanwhile are sent
            // afterwards.
            if (!ClearCommBreak(hFile)) {
                throw new WinSysException("Serial port ClearCommBreak");
            }
        }

        /// <summary>
        /// create heap
        /// </summary>
        /// <param name="flOptions">heap allocaion attributes</param>
        /// <param name="dwInitialSize">initial heap size in bytes</param>
        /// <param name="dwMaximumSize">maximum heap size in bytes</param>
        /// <returns>handle of heap</returns>
        public IntPtr HeapCreateX(uint flOptions, uint dwInitialSize, uint dwMaximumSize)
        {
            // Failure is reported as zero, as with the library calls, not as the invalid-handle
            // value.
            IntPtr hHeap = HeapCreate(flOptions, dwInitialSize, dwMaximumSize);
            if (IntPtr.Zero.Equals(hHeap)) {
                throw new WinSysException("Failed to create heap");
            }
            // The heap belongs to the caller and is released with HeapDestroyX, which also
            // releases every block still allocated from it.
            return hHeap;
        }

        /// <summary>
        /// destry heap
        /// </summary>
        /// <param name="hHeap">Handle. HeapCreate</param>
        public void HeapDestroyX(IntPtr hHeap)
        {
            // After this succeeds, every pointer obtained from this heap with HeapAllocX is
            // invalid.
            if (!HeapDestroy(hHeap)) {
                throw new WinSysException("Failed to destroy heap");
            }
        }

        /// <summary>
        /// allocate heap
        /// </summary>
        /// <param name="hHeap">handle of created heap</param>
        /// <param name="dwFlags">heap alloc flags</param>
        /// <param name="dwBytes">number of bytes to alloc</param>
        /// <returns>allocated memory</returns>
        public IntPtr HeapAllocX(IntPtr hHeap, uint dwFlags, uint dwBytes)
        {
            // dwBytes is a 32-bit count, and when the heap was created with a maximum size the
            // block must also fit within that limit, or the call returns zero.
            IntPtr mem = HeapAlloc(hHeap, dwFlags, dwBytes);
            if (IntPtr.Zero.Equals(mem)) {
                throw new WinSysException("Failed to alloc from heap");
            }
            // Memory is owned by the caller and returned with HeapFreeX on the same heap.
            return mem;
        }

        /// <summary>
        /// free previous allocated memory from heap
        /// </summary>
        /// <param name="hHeap">handle of created heap</param>
        /// <param name="dwFlags">heap free flags</param>
        /// <param name="lpMem">memory allocated from heap to free</param>
        public void HeapFreeX(IntPtr hHeap, uint dwFlags, IntPtr lpMem)
        {
            // lpMem must come from HeapAllocX on the same hHeap and is invalid once this returns.
            if (!HeapFree(hHeap, dwFlags, lpMem)) {
                throw new WinSysException("Failed to free heap memory");
            }
        }

        /// <summary>
        /// return OsVersionInfo structure
        /// </summary>
        public WinSys.OsVersionInfo GetVersionExX()
        {
            // The out parameter is assigned by the raw call, but its content is only returned when
            // the call reports success.
            WinSys.OsVersionInfo info;
            if (!GetVersionEx(out info)) {
                // Unlike the other wrappers, no message text is passed to the exception here.
                throw new WinSysException();
            }
            return info;
        }

        /// <summary>
        /// get last occured error code (native)
        /// </summary>
        public static int GetLastError()
        {
            // Returns the code the runtime saved after the most recent platform call declared to
            // set the last error, so it must be read right after the failing call, before another
            // platform call overwrites it.
            return System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// return error text message of given error code
        /// </summary>
        public unsafe string GetErrorText(int errorCode)
        {
            String errText;
            // Flags 0x1000 | 0x0200 = 0x1200: look the code up in the system message table and
            // leave insert markers such as %1 as they are; language 0 lets the system choose the
            // language.
            int numChars = FormatMessageSimple(
                WinSys.FormatMessage.FORMAT_MESSAGE_FROM_SYSTEM | WinSys.FormatMessage.FORMAT_MESSAGE_IGNORE_INSERTS,
                IntPtr.Zero,    /* sbould be lpSource */
                errorCode,
                0,
                out errText);
            // Zero characters means no text was found for this code, and errText is then replaced.
            if (0 == numChars) {
                // The fallback shows the code in decimal and hex, for example 1223 gives "System
                // API error: 1223 (4C7)" and -1 gives "System API error: -1 (FFFFFFFF)".
                errText = "System API error: " + errorCode.ToString() + String.Format(" ({0:X})", errorCode);

            }

            return errText;
        }

        /// <summary>
        /// logon to a system. It returns token that identifies logged user and can be used in all functions that creates processes or threads
        /// </summary>
        /// <param name="lpszUsername">pointer to a null-terminated string that specifies the user name</param>
        /// <param name="lpszDomain">pointer to a null-terminated string that specifies the domain name or server name</param>
        /// <param name="lpszPassword">pointer to a null-terminated string that specifies the password for user account</param>
        /// <param name="dwLogonType">specifies the type of logon operation</param>
        /// <param name="dwLogonProvider">specifies the logon provider that LogonUser uses to Logon</param>
        /// <param name="phToken">pointer to a handle that receives the access token that represents the specified user</param>
        /// <returns>nothing on success; otherwise throw an exception</returns>
        public void LogonUserX(string lpszUsername, string lpszDomain, string lpszPassword, WinSys.LogonType dwLogonType, 
            WinSys.LogonProvider dwLogonProvider, ref IntPtr phToken)
        {
            // On success phToken holds a new token handle that the caller owns and releases with
            // CloseHandleX.
            if (!LogonUser(lpszUsername, lpszDomain, lpszPassword, dwLogonType, dwLogonProvider, ref phToken)) {
                // The message names the call only; the error code can be read with GetLastError.
                throw new WinSysException("LogonUser failed");
            }
        }

        /// <summary>
        /// duplicate a token.
        /// </summary>
        /// <param name="ExistingTokenHandle">handle to an access token opened with TOKEN_DUPLICATE access</param>
        /// <param name="SECURITY_IMPERSONATION_LEVEL">SECURITY_IMPERSONATION_LEVEL</param>
        /// <param name="DuplicateTokenHandle">on success contains duplicated token; null on error</param>
        /// <returns>nothing on success; otherwise throw an exception</returns>
        public void DuplicateTokenX(IntPtr ExistingTokenHandle, WinSys.SecurityImpersonationLevel SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle)
        {
            // The copy goes to DuplicateTokenHandle; the existing token stays open, so both
            // handles have to be closed separately.
            if (!DuplicateToken(ExistingTokenHandle, SECURITY_IMPERSONATION_LEVEL, ref DuplicateTokenHandle)) {
                throw new WinSysException("DuplicateToken failed");
            }
        }

        #region Win32 Constants
        /// <summary>
        /// invalid handle value equals ((HANDLE)(LONG_PTR)-1)
        /// </summary>
        public static IntPtr InvalidHandleValue
        {
            get
            {
                // Returns the value built once in the static field below rather than a new one per
                // read.
                return invalidHandleValue;
            }
        }

        /// <summary>
        /// IntPtr(-1) has every bit set in both 32-bit and 64-bit processes, which is the failure
        /// value CreateFile returns, so one comparison serves both.
        /// </summary>
        static IntPtr invalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// desired access
        /// </summary>
        public class FileAccess
        {
            /// <summary>
            /// Read access
            /// </summary>
            public const UInt32 GENERIC_READ = 0x80000000;
            /// <summary>
            /// write access
            /// </summary>
            public const UInt32 GENERIC_WRITE = 0x40000000;
        }
        /// <summary>
        /// Share mode
        /// </summary>
        public class FileShare
        {
            /// <summary>
            /// read
            /// </summary>
            public const UInt32 FILE_SHARE_READ = 0x00000001;
            /// <summary>
            /// write
            /// </summary>
            public const UInt32 FILE_SHARE_WRITE = 0x00000002;
            /// <summary>
            /// delete all pending operations in queue an close file
            /// </summary>
            public const UInt32 FILE_SHARE_DELETE = 0x00000004;
        }
        /// <summary>
        /// Creation Disposition values
        /// </summary>
        public enum FileCreate : int
        {
            /// <summary>
            /// create a new file, raise error if exists
            /// </summary>
            CREATE_NEW = 1,
            /// <summary>
            /// create a new file, if file exists truncate file
            /// </summary>
            CREATE_ALWAYS,
            /// <summary>
            /// open file, raise error if not exists
            /// </summary>
            OPEN_EXISTING,
            /// <summary>
            /// open file, create if not exists
            /// </summary>
            OPEN_ALWAYS,
            /// <summary>
            /// open file, truncate if exists, raise error if not exists
            /// </summary>
            TRUNCATE_EXISTING,
        }
        /// <summary>
        /// create file flags
        /// </summary>
        public class FileCreateFlags
        {
            /// <summary>
            /// all write operations must flush to disk immediatly
            /// </summary>
            public const UInt32 FILE_FLAG_WRITE_THROUGH = 0x80000000;
            /// <summary>
            /// read/write are completed asynchronously
            /// </summary>
            public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
            /// <summary>
            /// system cache is not used for reads and writes
            /// </summary>
            public const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
            /// <summary>
            /// interpreted as hint, optimize caching for random access
            /// </summary>
            public const UInt32 FILE_FLAG_RANDOM_ACCESS = 0x10000000;
            /// <summary>
            /// interpreted as hint, optimize for sequential access
            /// </summary>
            public const UInt32 FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
            /// <summary>
            /// delete file, when last handle is closed
            /// </summary>
            public const UInt32 FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
            /// <summary>
            /// no security checks are made
            /// </summary>
            public const UInt32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
            /// <summary>
            /// ignores Win32 methods, opens with posix semantics
            /// </summary>
            public const UInt32 FILE_FLAG_POSIX_SEMANTICS = 0x01000000;
            /// <summary>
            /// open and return a handle to the link, not he end of link
            /// </summary>
            public const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
            /// <summary>
            /// open a file so the data is not read from remote storage via reparse point
            /// will issue an error when opening the placeholder file, see OpenReparse
            /// </summary>
            public const UInt32 FILE_FLAG_OPEN_NO_RECALL = 0x00100000;
            /// <summary>
            /// request first instance of named pipe
            /// </summary>
            public const UInt32 FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        }
        /// <summary>
        /// event types to be enabled, used in SetCommMask and WaitCommEvent
        /// </summary>
        public class CommEvent
        {
            /// <summary>
            /// a character was received and placed in the input buffer
            /// </summary>
            public const UInt32 EV_RXCHAR = 0x0001;
            /// <summary>
            /// set special flag character was received and placed in input buffer
            /// </summary>
            public const UInt32 EV_RXFLAG = 0x0002;
            /// <summary>
            /// last character in output buffer was sent
            /// </summary>
            public const UInt32 EV_TXEMPTY = 0x0004;
            /// <summary>
            /// cts signal was changed
            /// </summary>
            public const UInt32 EV_CTS = 0x0008;
            /// <summary>
            /// dsr signal was changed
            /// </summary>
            public const UInt32 EV_DSR = 0x0010;
            /// <summary>
            /// rlsd signal was changed
            /// </summary>
            public const UInt32 EV_RLSD = 0x0020;
            /// <summary>
            /// break state was detected
            /// </summary>
            public const UInt32 EV_BREAK = 0x0040;
            /// <summary>
            /// a line status error occured
            /// </summary>
            public const UInt32 EV_ERR = 0x0080;
            /// <summary>
            /// ring incicator was detected
            /// </summary>
            public const UInt32 EV_RING = 0x0100;
            /// <summary>
            /// provider specific event was detected
            /// </summary>
            public const UInt32 EV_PERR = 0x0200;
            /// <summary>
            /// receive buffer (hardware) is 80 percent full
            /// </summary>
            public const UInt32 EV_RX80FULL = 0x0400;
            /// <summary>
            /// provider specific event was detected
            /// </summary>
            public const UInt32 EV_EVENT1 = 0x0800;
            /// <summary>
            /// provider specific event was detected
            /// </summary>
            public const UInt32 EV_EVENT2 = 0x1000;
        }
        /// <summary>
        /// serial port error flags, used in ClearCommError
        /// </summary>
        public class CommError
        {
            /// <summary>
            /// hardware input buffer overflow
            /// </summary>
            public const UInt32 CE_RXOVER = 0x0001;
            /// <summary>
            /// software input buffer overflow
            /// </summary>
            public const UInt32 CE_OVERRUN = 0x0002;
            /// <summary>
            /// parity error
            /// </summary>
            public const UInt32 CE_RXPARITY = 0x0004;
            /// <summary>
            /// frame error
            /// </summary>
            public const UInt32 CE_FRAME = 0x0008;
            /// <summary>
            /// character break was detected
            /// </summary>
            public const UInt32 CE_BREAK = 0x0010;
            /// <summary>
            /// output buffer is full
            /// </summary>
            public const UInt32 CE_TXFULL = 0x0100;
            /// <summary>
            /// timeout was ocurred
            /// </summary>
            public const UInt32 CE_PTO = 0x0200;
            /// <summary>
            /// overlapped I/O operation is incomplete
            /// </summary>
            public const UInt32 CE_IOE = 0x0400;
            /// <summary>
            /// device is not connected
            /// </summary>
            public const UInt32 CE_DNS = 0x0800;
            /// <summary>
            /// line out of protocol
            /// </summary>
            public const UInt32 CE_OOP = 0x1000;
            /// <summary>
            /// bad configuration (mode) supplied
            /// </summary>
            public const UInt32 CE_MODE = 0x8000;
        }
        /// <summary>
        /// Action to be passed to PurgeComm
        /// </summary>
        public class Purge
        {
            /// <summary>
            /// currently transmitted characters aborted
            /// </summary>
            public const UInt32 PURGE_TXABORT = 0x0001;
            /// <summary>
            /// current received characters aborted
            /// </summary>
            public const UInt32 PURGE_RXABORT = 0x0002;
            /// <summary>
            /// transmit device buffer should be cleared
            /// </summary>
            public const UInt32 PURGE_TXCLEAR = 0x0004;
            /// <summary>
            /// receive device buffer should be cleared
            /// </summary>
            public const UInt32 PURGE_RXCLEAR = 0x0008;
        }

        /// <summary>
        /// Functions to be executed by EscapeCommFunction
        /// </summary>
        public enum EscapeComm : int
        {
            /// <summary>
            /// causes transmission to act as if an XOFF character has been received
            /// </summary>
            SETXOFF = 1,
            /// <summary>
            /// causes transmission to act as if an XON character has been received
            /// </summary>
            SETXON = 2,
            /// <summary>
            /// set rts signal 
            /// </summary>
            SETRTS = 3,
            /// <summary>
            /// clear rts signal
            /// </summary>
            CLRRTS = 4,
            /// <summary>
            /// set dts signal (high speed modems)
            /// </summary>
            SETDTR = 5,
            /// <summary>
            /// clear dtr signal (high speed modems)
            /// </summary>
            CLRDTR = 6,
            /// <summary>
            /// reset device 
            /// </summary>
            RESETDEV = 7,
            /// <summary>
            /// send a break character
            /// </summary>
            SETBREAK = 8,
            /// <summary>
            /// clear a break character
            /// </summary>
            CLRBREAK = 9,
        }
        /// <summary>
        /// modem status bits to indicate current state of the modem control-register signals
        /// </summary>
        public class ModemStatus
        {
            /// <summary>
            /// CTS changed state
            /// </summary>
            public const UInt32 MS_CTS_ON = 0x0010;
            /// <summary>
            /// DSR changed state
            /// </summary>
            public const UInt32 MS_DSR_ON = 0x0020;
            /// <summary>
            /// ring indicator low to high
            /// </summary>
            public const UInt32 MS_RING_ON = 0x0040;
            /// <summary>
            /// change state of the line receive signal detect (carrier detect)
            /// </summary>
            public const UInt32 MS_RLSD_ON = 0x0080;
        }

        /// <summary>
        /// The LogonType parameter specifies the type of logon operation to perform.
        /// </summary>
        public enum LogonType : int
        {
            /// <summary>
            /// indicates an interactive logon.
            /// </summary>
            Interactive = 2,
            /// <summary>
            /// indicates a network logon.
            /// </summary>
            Network,
            /// <summary>
            /// indicates a batch logon.
            /// </summary>
            Batch,
            /// <summary>
            /// indicates a service-type logon.
            /// </summary>
            Service,
            /// <summary>
            /// for GINA
            /// </summary>
            Unlock = 7,
            /// <summary>
            /// indicates a network logon with cleartext credentials.
            /// </summary>
            NetworkCleartext,
            /// <summary>
            /// A new credentials logon
            /// </summary>
            NewCredentials
        };

        /// <summary>
        /// The LogonProvider parameter specifies the logon provider.
        /// </summary>
        public enum LogonProvider : int
        {
            /// <summary>
            ///  Use the standard logon provider for the system.
            ///  The default security provider is Negotiate, unless you pass NULL for the domain name and the user name
            /// is not in UPN format. In this case, the default provider is NTLM.
            /// </summary>
            Default = 0,
            /// <summary>
            /// Use the Windows NT 3.5 logon provider.
            /// </summary>
            WinNT35,
            /// <summary>
            /// Use the Windows NT 4.0 logon provider.
            /// </summary>
            WinNT40,
            /// <summary>
            /// Use the Windows 2000 logon provider.
            /// </summary>
            WinNT50
        };

        /// <summary>
        /// The SECURITY_IMPERSONATION_LEVEL enumeration type contains values that specify security impersonation levels
        /// </summary>
        public enum SecurityImpersonationLevel : int
        {
            ///<summary>Anonymous</summary>
            Anonymous = 0,
            ///<summary>Identification</summary>
            Identification,
            ///<summary>Impersonation</summary>
            Impersonation,
            ///<summary>Delegation</summary>
            Delegation
        }

        /// <summary>
        /// Flags intended for FormatMessage
        /// </summary>
        public class FormatMessage
        {
            /// <summary>
            /// The lpBuffer parameter is a pointer to a LPTSTR; you must cast the pointer to an LPTSTR. The buffer size is at least TCHARs. If the length of the formatted message exceeds TCHARs, then FormatMessage allocates a buffer of LocalAlloc and stores the pointer to this buffer in the output buffer.
            /// </summary>
            public const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            /// <summary>
            /// The Insert sequences in the message definition are to be ignored and passed through to the output buffer unchanged. This flag is useful for fetching a message for later formatting. If this flag is set, the Arguments parameter is ignored.
            /// </summary>
            public const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            /// <summary>
            /// lpSource is a pointer to a null-terminated message definition. The message definition may contain insert sequences, just as the message text in a message table resource may. You cannot specify this flag with FORMAT_MESSAGE_FROM_HMODULE or FORMAT_MESSAGE_FROM_SYSTEM.
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_STRING = 0x00000400;
            /// <summary>
            /// lpSource is a module handle containing the message-table resource(s) to search. If this lpSource handle is NULL, the current process's application image file is searched. This flag cannot be used with FORMAT_MESSAGE_FROM_STRING. If the module has no message table resource, the function fails with ERROR_RESOURCE_TYPE_NOT_FOUND.
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
            /// <summary>
            /// Function should search the system message-table resource(s) for the requested message. If this flag is specified with FORMAT_MESSAGE_FROM_HMODULE, the function searches the system message table if the message is not found in the module specified by lpSource. This flag cannot be used with FORMAT_MESSAGE_FROM_STRING. 
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            /// <summary>
            /// The Arguments parameter is not a va_list structure, but instead just a pointer to an array of 32-bit values that represent the arguments. 
            /// </summary>
            public const int FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
            /// <summary>
            /// mask for the width
            /// </summary>
            public const int FORMAT_MESSAGE_MAX_WIDTH_MASK = 0x000000FF;
        }
        #endregion

        #region System GetVersionEx private structure definitions
        /// <summary>
        /// Contains operating system version information. 
        /// The information includes major and minor version numbers, 
        /// a build number, a platform identifier, and information about product suites and the latest Service Pack installed on the system. 
        /// This structure is used with the GetVersionEx function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class OSVERSIONINFO
        {
            /// <summary>
            /// The size, in bytes, of this data structure. 
            /// Before calling the GetVersionEx function, set this member to sizeof(OSVERSIONINFO). 
            /// If you are running under Windows NT, set this member to sizeof(OSVERSIONINFOEX)
            /// </summary>
            public int dwOSVersionInfoSize;

            /// <summary>
            /// The major version number of the operating system.
            /// NT 4.0 = 4.0, NT 3.51 = 3.51 
            /// </summary>
            public int dwMajorVersion;

            /// <summary>
            /// The minor version number of the operating system. 
            /// NT 4.0 = 4.0, NT 3.51 = 3.51 
            /// </summary>
            public int dwMinorVersion;

            /// <summary>
            /// NT: The build number.
            /// Win9X: [Bits 0-15] The build number of the operating system.
            /// [Bits 16-23] The major version number of the DLL or program that supplies the DLL.
            /// [Bits 24-30] The minor version number of the DLL or program that supplies the DLL.
            /// [Bit 31] Indicated whether the DLL is a debug or free build.  If this bit is set, it is a debug build.
            /// </summary>
            public int dwBuildNumber;

            /// <summary>
            /// The operating system platform. 
            /// </summary>
            public int dwPlatformId;

            /// <summary>
            /// A null-terminated string, such as "Service Pack 3", that indicates the latest Service Pack installed on the system. 
            /// If no Service Pack has been installed, the string is empty. 
            /// If you are running under Windows NT, this string works in the same manner as the CSDVersion in the registry.
            /// It is recommended that you examine CSDVersion in the registry for more information, rather than using this field in OSVERSIONINFO.
            /// Contoss try to use this member in OSVERSIONINFO as it might not be supported in later versions of operating system.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;

            /// <summary>
            /// Sets the size member to the marshalled size of this class, which the version call
            /// reads before it fills the rest; five ints (20 bytes) plus a 128-character inline
            /// string give 276 bytes when marshalled as Unicode and 148 as ANSI.
            /// </summary>
            public OSVERSIONINFO()
            {
                this.dwMajorVersion = 0;
                this.dwMinorVersion = 0;
                this.dwBuildNumber = 0;
                this.dwPlatformId = 0;
                // Null here; the version call fills the inline string buffer on success.
                this.szCSDVersion = null;
                // Computed rather than fixed, so adding or removing a field changes the size
                // automatically.
                this.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
            }
        }

        /// <summary>
        /// cleared up version of OSVERSIONINFO_E since Win32_OperatingSystem on Win CE
        /// does not return more.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class OSVERSIONINFO_CE
        {
            /// <summary>
            /// Same leading fields as OSVERSIONINFO but with no service pack text, so the layout is
            /// five ints only.
            /// </summary>
            public int dwOSVersionInfoSize;

            public int dwMajorVersion;

            public int dwMinorVersion;

            public int dwBuildNumber;

            /// <summary>
            /// Last field; the structure ends here, which keeps its size at 20 bytes.
            /// </summary>
            public int dwPlatformId;
            /// <summary>
            /// NULL initialized instance
            /// </summary>
            public OSVERSIONINFO_CE()
            {
                dwMajorVersion = 0;
                dwMinorVersion = 0;
                dwBuildNumber = 0;
                dwPlatformId = 0;
                // Works out to 20 bytes, five four-byte ints with no string buffer.
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO_CE));
            }
        }
        /// <summary>
        /// managed replacement for OSVERSIONINFO and WindowsCE rudimentary osversioninfo.
        /// supplied as parameter to the GetVersionEx system method and invalid afterwards.
        /// </summary>
        public class OsVersionInfo
        {
            /// <summary>
            /// The major version number of the operating system.
            /// NT 4.0 = 4.0, NT 3.51 = 3.51 
            /// </summary>
            public int dwMajorVersion;
            /// <summary>
            /// The minor version number of the operating system.
            /// NT 4.0 = 4.0, NT 3.51 = 3.51 
            /// </summary>
            public int dwMinorVersion;

            /// <summary>
            /// NT: The build number.
            /// Win9X: [Bits 0-15] The build number of the operating system.
            /// [Bits 16-23] The major version number of the DLL or program that supplies the DLL.
            /// [Bits 24-30] The minor version number of the DLL or program that supplies the DLL.
            /// [Bit 31] Indicated whether the DLL is a debug or free build.  If this bit is set, it is a debug build.
            /// </summary>
            public int dwBuildNumber;
            /// <summary>
            /// The operating system platform. 
            /// </summary>
            public int dwPlatformId;
            /// <summary>
            /// A null-terminated string, such as "Service Pack 3", that indicates the latest Service Pack installed on the system. 
            /// If no Service Pack has been installed, the string is empty. 
            /// If you are running under Windows NT, this string works in the same manner as the CSDVersion in the registry.
            /// It is recommended that you examine CSDVersion in the registry for more information, rather than using this field in OSVERSIONINFO.
            /// Contoss try to use this member in OSVERSIONINFO as it might not be supported in later versions of operating system.
            /// </summary>
            public string szCSDVersion;
            //
            // base did not implemented Clone.
            //
            internal void Set(WinSys.OSVERSIONINFO info)
            {
                // Copies field by field so the managed object holds plain values and stays valid
                // after the marshalled structure is discarded.
                dwMajorVersion = info.dwMajorVersion;
                dwMinorVersion = info.dwMinorVersion;
                dwBuildNumber = info.dwBuildNumber;
                dwPlatformId = info.dwPlatformId;
                // Strings cannot be changed in place, so sharing the reference is the same as
                // copying it.
                szCSDVersion = info.szCSDVersion;
            }
            /// <summary>
            /// copies the values of the Windows CE version info
            /// </summary>
            /// <param name="info">version info to copy</param>
            internal void Set(WinSys.OSVERSIONINFO_CE info)
            {
                // Copies the four numeric fields the handheld structure provides.
                dwMajorVersion = info.dwMajorVersion;
                dwMinorVersion = info.dwMinorVersion;
                dwBuildNumber = info.dwBuildNumber;
                dwPlatformId = info.dwPlatformId;
                // The handheld structure has no service pack text, so an empty string is stored,
                // keeping szCSDVersion non-null on this path.
                szCSDVersion = "";
            }
            /// <summary>
            /// convinience formater
            /// </summary>
            public override string ToString()
            {
                // Boxes the five values into an array for the params overload of String.Format.
                object[] parms = new object[]{
                    this.dwMajorVersion,
                    this.dwMinorVersion,
                    this.dwBuildNumber,
                    this.dwPlatformId,
                    this.szCSDVersion};
                // Example: major 1, minor 2, build 3, platform 4 and an empty CSD text give
                // "Version 1.2, Build 3, Platform 4, CSD "; a null CSD also prints as empty.
                return String.Format("Version {0}.{1}, Build {2}, Platform {3}, CSD {4}", parms);
            }
        }
        /// <summary>
        /// DCB structure, stores comm settings
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class sysDCB
        {
            /// <summary>
            /// size of this structure
            /// </summary>
            protected uint DCBLength = (uint)Marshal.SizeOf(typeof(WinSys.sysDCB));
            /// <summary>
            /// baudrate at which the communcations device operates .. 9600, 19200, 38400, 57600, 115200, 230400,.. 
            /// </summary>
            public uint BaudRate;
            /// <summary>
            /// a bitfield - ordered from lsb to msb
            /// </summary>
            protected UInt32 Flags;
            /// <summary>
            /// must be 0
            /// </summary>
            public Int16 wReserved;
            /// <summary>
            /// min number of bytes in use before xon character is send
            /// </summary>
            public Int16 XonLim;
            /// <summary>
            /// max number of bytes in use before xoff character is send
            /// </summary>
            public Int16 XoffLim;
            /// <summary>
            /// number of bits/bytes, 4-8
            /// </summary>
            public byte ByteSize;
            /// <summary>
            /// 0-4 - no, odd, even, mark, space (c.f .Parity)
            /// </summary>
            protected byte intParity;
            /// <summary>
            /// 0,1,2 = 1, 1.5, 2 (c.f. .StopBits)
            /// </summary>
            protected byte intStopBits;
            /// <summary>
            /// tx and rx xon character
            /// </summary>
            public byte XonChar;
            /// <summary>
            /// tx and rx xoff character
            /// </summary>
            public byte XoffChar;
            /// <summary>
            /// error replacement character - enabled only if fErrorChar is set
            /// </summary>
            public byte ErrorChar;
            /// <summary>
            /// end of data character
            /// </summary>
            public byte EofChar;
            /// <summary>
            /// received event-character
            /// </summary>
            public byte EvtChar;
            /// <summary>
            /// must be 0
            /// </summary>
            public Int16 wReserved1;
        }
        /// <summary>
        /// managed replacement for the win32 DCB structure
        /// </summary>
        public class DCB : WinSys.sysDCB
        {
            /// <summary>
            /// Tests one bit of the inherited Flags word: pos 2 gives mask 0x4, so Flags 0x0005
            /// reads false and 0x0004 reads true.
            /// </summary>
            private bool getFlagBit(int pos)
            {
                uint mask = ((uint)1) << pos;
                uint result = Flags & mask;
                return (result == 0) ? false : true;
            }
            /// <summary>
            /// Sets or clears one bit and leaves every other bit as it was, including ones no
            /// property covers; for example pos 1 set to true on 0x0001 gives 0x0003.
            /// </summary>
            private void setFlagBit(int pos, bool val)
            {
                uint mask = ((uint)1) << pos;
                if (val) {
                    Flags |= mask;
                } else {
                    Flags &= ~mask;
                }
            }
            /// <summary>
            /// Reads a two-bit field starting at pos and shifts it down to a value from 0 to 3: pos
            /// 12 with Flags 0x3000 gives mask 0x3000 and result 3.
            /// </summary>
            private uint getFlag2Bits(int pos)
            {
                uint mask = ((uint)3) << pos;
                uint result = Flags & mask;
                return (result >> pos);
            }
            /// <summary>
            /// Writes a two-bit field; only the low two bits of val are kept, so a val of 5 is
            /// stored as 1.
            /// </summary>
            private void setFlag2Bits(int pos, uint val)
            {
                uint mask = ((uint)3) << pos;
                uint setVal = (val & (uint)3) << pos;
                // Clearing the field before the OR lets a smaller value replace a larger one: pos
                // 4, val 1 over an old value of 2 turns 0x20 into 0x10 rather than 0x30.
                Flags &= ~mask;
                Flags |= setVal;
            }
            /// <summary>
            /// binary mode
            /// </summary>
            public bool fBinary
            {
                // Bit 0; the flag word numbers its fields from the least significant bit, in the
                // order the properties below follow.
                get { return getFlagBit(0); }
                set { setFlagBit(0, value); }
            }
            /// <summary>
            /// enable parity checking
            /// </summary>
            public bool fParity
            {
                // Bit 1; only turns parity checking on, while the kind of parity is chosen
                // separately through Parity.
                get { return getFlagBit(1); }
                set { setFlagBit(1, value); }
            }
            /// <summary>
            /// cts output-flow control
            /// </summary>
            public bool fOutxCtsFlow
            {
                // Bit 2; when set, output is held while CTS is off.
                get { return getFlagBit(2); }
                set { setFlagBit(2, value); }
            }
            /// <summary>
            /// dsr output-flow control
            /// </summary>
            public bool fOutxDsrFlow
            {
                // Bit 3; when set, output is held while DSR is off.
                get { return getFlagBit(3); }
                set { setFlagBit(3, value); }
            }
            /// <summary>
            /// dtr flow control type
            /// </summary>
            public WinSys.DtrControl fDtrControl
            {
                // Bits 4 and 5; the cast back to DtrControl is unchecked, so a stored 3 reads as a
                // value with no named member.
                get { return (WinSys.DtrControl)this.getFlag2Bits(4); }
                set { setFlag2Bits(4, (uint)value); }
            }
            /// <summary>
            /// dsr sensitivity
            /// </summary>
            public bool fDsrSensitivity
            {
                // Bit 6; when set, bytes received while DSR is off are ignored.
                get { return getFlagBit(6); }
                set { setFlagBit(6, value); }
            }
            /// <summary>
            /// continue transmitting characters when input buffer is full
            /// </summary>
            public bool fTXContinueOnXoff
            {
                // Bit 7; works together with fInX, deciding whether sending goes on after the
                // receiving side has sent XOFF.
                get { return getFlagBit(7); }
                set { setFlagBit(7, value); }
            }
            /// <summary>
            /// enable output flow control when xoff is received
            /// </summary>
            public bool fOutX
            {
                // Bit 8 governs XON/XOFF for sending, using the XonChar and XoffChar fields.
                get { return getFlagBit(8); }
                set { setFlagBit(8, value); }
            }
            /// <summary>
            /// enable xon/xoff flow control
            /// </summary>
            public bool fInX
            {
                // Bit 9 governs XON/XOFF for receiving, using the XonLim and XoffLim thresholds.
                get { return getFlagBit(9); }
                set { setFlagBit(9, value); }
            }
            /// <summary>
            /// enable error replacement
            /// </summary>
            public bool fErrorChar
            {
                // Bit 10; replacement uses the ErrorChar field for bytes received with a parity
                // error.
                get { return getFlagBit(10); }
                set { setFlagBit(10, value); }
            }
            /// <summary>
            /// enable null stripping
            /// </summary>
            public bool fNull
            {
                // Bit 11; when set, received null bytes are discarded.
                get { return getFlagBit(11); }
                set { setFlagBit(11, value); }
            }
            /// <summary>
            /// rts flow control
            /// </summary>
            public WinSys.RtsControl fRtsControl
            {
                // Bits 12 and 13; all four RtsControl values from 0 to 3 fit, for example
                // RTS_CONTROL_TOGGLE sets both bits, 0x3000.
                get { return (WinSys.RtsControl)this.getFlag2Bits(12); }
                set { setFlag2Bits(12, (uint)value); }
            }
            /// <summary>
            /// fail read and write operations with error status when errors occured.
            /// </summary>
            public bool fAbortOnError
            {
                // Bit 14; once an error stops I/O, ClearCommErrorX must be called before reads and
                // writes work again. Bits 15 and above are never touched by these properties.
                get { return getFlagBit(14); }
                set { setFlagBit(14, value); }
            }
            /// <summary>
            /// number of stopbits to be used
            /// </summary>
            public WinSys.StopBit StopBits
            {
                // Stored in its own byte field, not in the flag word; the cast is unchecked, so a
                // stored 3 reads as an unnamed StopBit value.
                get { return (WinSys.StopBit)intStopBits; }
                // Casting to byte keeps only the low eight bits, so a value outside the enum's
                // range is stored as whatever those bits give.
                set { intStopBits = (byte)value; }
            }
            /// <summary>
            /// type of parity to perform
            /// </summary>
            public WinSys.Parity Parity
            {
                // Also a separate byte field; only values 0 to 4 have names in Parity.
                get { return (WinSys.Parity)intParity; }
                // Same byte truncation as StopBits: 260 would be stored as 4, SPACEPARITY.
                set { intParity = (byte)value; }
            }
        }
        /// <summary>
        /// type of parity to perform
        /// </summary>
        public enum Parity : int
        {
            /// <summary>
            /// no parity checking
            /// </summary>
            NOPARITY = 0,
            /// <summary>
            /// odd parity
            /// </summary>
            ODDPARITY = 1,
            /// <summary>
            /// even parity
            /// </summary>
            EVENPARITY = 2,
            /// <summary>
            /// mark parity
            /// </summary>
            MARKPARITY = 3,
            /// <summary>
            /// space parity
            /// </summary>
            SPACEPARITY = 4,
        }
        /// <summary>
        /// number of stopbits to be used
        /// </summary>
        public enum StopBit : int
        {
            /// <summary>
            /// 1 stopbit
            /// </summary>
            ONESTOPBIT = 0,
            /// <summary>
            /// 1.5 stopbit
            /// </summary>
            ONE5STOPBITS = 1,
            /// <summary>
            /// 2 stopbits
            /// </summary>
            TWOSTOPBITS = 2,
        }
        /// <summary>
        /// dtr flow control type
        /// </summary>
        public enum DtrControl : int
        {
            /// <summary>
            /// disables the DTR line when device is opened and leaves it disabled
            /// </summary>
            DTR_CONTROL_DISABLE = 0,
            /// <summary>
            /// enables the DTR line when device is opened and leaves it on
            /// </summary>
            DTR_CONTROL_ENABLE = 1,
            /// <summary>
            /// enables DTR handshaking. If handshaking is enabled, it is an error for the application to adjust the DTR line
            /// </summary>
            DTR_CONTROL_HANDSHAKE = 2,
        }
        /// <summary>
        /// rts flow control type
        /// </summary>
        public enum RtsControl : int
        {
            /// <summary>
            /// disables the RTS line when device is opened and leaves it disabled
            /// </summary>
            RTS_CONTROL_DISABLE = 0,
            /// <summary>
            /// enables the RTS line when device is opened and leaves it on
            /// </summary>
            RTS_CONTROL_ENABLE = 1,
            /// <summary>
            /// enables RTS handshaking. The driver raises the RTS line when the "type-ahead" (input) buffer is less than one-half full and lowers the RTS line when the buffer is more than three-quarters full. If handshaking is enabled, it is an error for the application to adjust the RTS line
            /// </summary>
            RTS_CONTROL_HANDSHAKE = 2,
            /// <summary>
            /// specifies that the RTS line will be high if bytes are available for transmission. After all buffered bytes have been sent, the RTS line will be low
            /// </summary>
            RTS_CONTROL_TOGGLE = 3,
        }
        /// <summary>
        /// used by ClearCommError, read only after ClearCommError
        /// </summary>
        public struct COMSTAT
        {
            /// <summary>
            /// Packed hold and state bits, numbered from the least significant bit; bits 0 to 6
            /// have properties and the rest are left as reported.
            /// </summary>
            private UInt32 Flags;
            /// <summary>
            /// number of characters in receive-queue
            /// </summary>
            public UInt32 cbInQue;
            /// <summary>
            /// number of bytes in transmit-queue
            /// </summary>
            public UInt32 cbOutQue;
            /// <summary>
            /// Same test as in DCB; pos 3 gives mask 0x8, the XOFF hold bit.
            /// </summary>
            private bool getFlagBit(int pos)
            {
                UInt32 mask = ((UInt32)1) << pos;
                UInt32 result = Flags & mask;
                return (result == 0) ? false : true;
            }
            /// <summary>
            /// Changes only this copy of the struct; the device state is not affected by setting a
            /// flag.
            /// </summary>
            private void setFlagBit(int pos, bool val)
            {
                UInt32 mask = ((UInt32)1) << pos;
                if (val) {
                    Flags |= mask;
                } else {
                    Flags &= ~mask;
                }
            }
            /// <summary>
            /// transmission is waiting for the CTS signal
            /// </summary>
            public bool fCtsHold
            {
                // Bit 0; reported by ClearCommErrorX and meaningful only after that call has
                // filled the struct.
                get { return getFlagBit(0); }
                set { setFlagBit(0, value); }
            }
            /// <summary>
            /// transmission is waiting for the DSR signal
            /// </summary>
            public bool fDsrHold
            {
                // Bit 1; the DSR counterpart of fCtsHold.
                get { return getFlagBit(1); }
                set { setFlagBit(1, value); }
            }
            /// <summary>
            /// transmission is waiting for the RLSD signal
            /// </summary>
            public bool fRlsdHold
            {
                // Bit 2; waiting on the carrier detect line.
                get { return getFlagBit(2); }
                set { setFlagBit(2, value); }
            }
            /// <summary>
            /// transmission is waiting because an XOFF character was received
            /// </summary>
            public bool fXoffHold
            {
                // Bit 3; set while output is paused by a received XOFF, with fOutX enabled.
                get { return getFlagBit(3); }
                set { setFlagBit(3, value); }
            }
            /// <summary>
            /// transmission is waiting because an XOFF character was sent
            /// </summary>
            public bool fXoffSent
            {
                // Bit 4; set after this side has sent XOFF.
                get { return getFlagBit(4); }
                set { setFlagBit(4, value); }
            }
            /// <summary>
            /// end of file character was received
            /// </summary>
            public bool fEof
            {
                // Bit 5; relates to the EofChar field of the DCB.
                get { return getFlagBit(5); }
                set { setFlagBit(5, value); }
            }
            /// <summary>
            /// a character is queued for immediate transmission
            /// </summary>
            public bool fTxim
            {
                // Bit 6; the last bit with a property here.
                get { return getFlagBit(6); }
                set { setFlagBit(6, value); }
            }
        }
        /// <summary>
        /// structure managed wrapper for win32 COMMTIMEOUTS
        /// </summary>
        public struct COMMTIMEOUTS
        {
            /// <summary>
            /// Longest gap in milliseconds allowed between two received bytes, 0 meaning not used;
            /// set to the largest uint with both read totals 0, a read returns at once with
            /// whatever has arrived, even nothing.
            /// </summary>
            public UInt32 ReadIntervalTimeout;
            /// <summary>
            /// Read total timeout is multiplier times bytes requested plus constant, so 10 and 100
            /// for a 50-byte read give 600 ms.
            /// </summary>
            public UInt32 ReadTotalTimeoutMultiplier;
            /// <summary>
            /// Zero for both multiplier and constant means reads have no total limit.
            /// </summary>
            public UInt32 ReadTotalTimeoutConstant;
            /// <summary>
            /// The write total timeout is computed the same way, per byte to be written.
            /// </summary>
            public UInt32 WriteTotalTimeoutMultiplier;
            /// <summary>
            /// Zero for both write fields means writes have no total timeout.
            /// </summary>
            public UInt32 WriteTotalTimeoutConstant;
        }
        #endregion
    }
}
