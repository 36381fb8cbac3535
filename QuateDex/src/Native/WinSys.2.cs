using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native {
    internal abstract class WinSys {

        private static WinSys _winsys;
        private static bool _winsysSearchDone=false;

        /// <summary>
        /// Detection runs once and is cached under the type lock. If querying the runtime version
        /// throws, the code treats that as running on the Compact Framework.
        /// </summary>
        public static bool IsCompactFramework {
            get {
                lock(typeof(WinSys)) {
                    if (!_netTypeChecked) {
                        try {
                            // Used only as a probe. Success means the full framework, and any
                            // exception selects the compact runtime.
                            _netRuntimeVersion = GetRuntimeVersion();
                            _netTypeCompact = false;
                        }
                        catch {
                            _netTypeCompact = true;
                        }
                        // Marked done even after the catch, so a failing probe is never repeated
                        // on later reads.
                        _netTypeChecked = true;
                    }
                }
                // Read outside the lock, but only after the lock block has finished setting it on
                // this thread.
                return _netTypeCompact;
            }
        }

        private static bool _netTypeChecked=false;
        private static bool _netTypeCompact=false;
        private static string _netRuntimeVersion=null;

        private static string GetRuntimeVersion() {
            return System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
        }


        /// <summary>
        /// Returns a <see cref="WinSys"/> object for the current platform.
        /// </summary>
        public static WinSys Instance {
            // Picks the implementation once under the type lock. Desktop Win32 is tested before
            // CE.
            get {
                lock(typeof(WinSys)) {
                    if (!_winsysSearchDone) {
                        // Marked done before the checks run, so if neither platform matches,
                        // _winsys stays null and later calls keep returning null without trying
                        // again.
                        _winsysSearchDone = true;
                            
                        if (WinSys32.Check()) {
                            _winsys = new WinSys32();
                        }
                        else if (WinSysCE.Check()) {
                            _winsys = new WinSysCE();
                        }
                    }
                }
                // Can be null when neither Check succeeded, and callers must handle that.
                return _winsys;
            }
        }

        protected WinSys() {
        }

        public static IntPtr InvalidHandleValue {
            get { return invalidHandleValue; }
        }

        /// <summary>
        /// Creates or opens a file or other object and returns a handle that can be 
        /// used to access it.
        /// </summary>
        /// <param name="lpFileName">Address of the name of the object to create or open.</param>
        /// <param name="dwDesiredAccess">Access to the object.</param>
        /// <param name="dwShareMode">Sharing mode of the object.</param>
        /// <param name="lpSecurityAttributes">Address of the structure that contains 
        /// the object's security descriptor. Can be <c>IntPtr.Zero</c>.</param>
        /// <param name="dwCreationDisposition">Action to take on files that exist and on 
        /// files that do not exist.</param>
        /// <param name="dwFlagsAndAttributes">File attributes and flags for the object.</param>
        /// <param name="hTemplateFile">Handle to a template file. Can be <c>IntPtr.Zero</c>.</param>
        /// <returns>If the function succeeds, the return value is an open handle to the 
        /// specified object; otherwise <see cref="InvalidHandleValue"/>.</returns>
        public abstract IntPtr CreateFile(
            string lpFileName, 
            uint dwDesiredAccess, 
            uint dwShareMode, 
            IntPtr lpSecurityAttributes, 
            uint dwCreationDisposition, 
            uint dwFlagsAndAttributes, 
            IntPtr hTemplateFile);

        /// <summary>
        /// Creates or opens a file or other object and returns a handle that can be 
        /// used to access it.
        /// </summary>
        /// <param name="lpFileName">Address of the name of the object to create or open.</param>
        /// <param name="dwDesiredAccess">Access to the object.</param>
        /// <param name="dwShareMode">Sharing mode of the object.</param>
        /// <param name="lpSecurityAttributes">Address of the structure that contains 
        /// the object's security descriptor and that determines whether the returned handle 
        /// can be inherited by child processes. Can be <c>Intptr.Zero</c>.</param>
        /// <param name="dwCreationDisposition">Action to take on files that exist and on 
        /// files that do not exist.</param>
        /// <param name="dwFlagsAndAttributes">File attributes and flags for the object. 
        /// If opening a serial port, this is probably zero.</param>
        /// <param name="hTemplateFile">Handle to a template file with the GENERIC_READ 
        /// access right. Can be <c>IntPtr.Zero</c>.</param>
        /// <returns>If the function succeeds, the return value is an open handle to the 
        /// specified object.</returns>
        /// <remarks>
        /// This function is a thin wrapper around the platform-specific CreateFile and 
        /// will throw an exception on error. If instead an IntPtr return value is acceptable, 
        /// you can call the CreateFile method directly.
        /// </remarks>
        public IntPtr CreateFileX( 
            string lpFileName, 
            uint dwDesiredAccess, 
            uint dwShareMode, 
            IntPtr lpSecurityAttributes, 
            uint dwCreationDisposition, 
            uint dwFlagsAndAttributes, 
            IntPtr hTemplateFile) {
            // Success is judged only by comparison with InvalidHandleValue, which is -1. A zero
            // handle would pass as success.
            IntPtr result = CreateFile(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, 
                                       dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
            // The message includes the file name. The error code is left to WinSysException to
            // collect.
            if (result==InvalidHandleValue)
                throw new WinSysException(String.Format("CreateFile({0})", lpFileName));
            return result;
        }

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="hObject">Handle to an open object.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="hObject">Handle to an open object.</param>
        /// <remarks>
        /// This function is a thin wrapper around the platform-specific CloseHandle and will 
        /// throw an exception on failure.
        /// </remarks>
        public void CloseHandleX(IntPtr hObject) {
            // The handle value appears in the message to help tell failures apart.
            if (!CloseHandle(hObject))
                throw new WinSysException(String.Format("CloseHandle({0})", hObject));
        }

        /// <summary>
        /// Writes data to an output file or an input/output (I/O) device.
        /// </summary>
        /// <param name="hFile">Handle to the file or I/O device to be written to.</param>
        /// <param name="lpBuffer">Pointer to the buffer containing the data to be written to the file or device.</param>
        /// <param name="nNumberOfBytesToWrite">Number of bytes to write to the file or device.</param>
        /// <param name="lpNumberOfBytesWritten">Pointer to the actual number of bytes written.</param>
        /// <param name="lpOverlapped">Pointer to an overlapped (special asynchronous) I/O structure. Can be <c>IntPtr.Zero</c>.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool WriteFile(
            IntPtr hFile, 
            byte[] lpBuffer, 
            uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten, 
            IntPtr lpOverlapped);

        /// <summary>
        /// Writes data to an output file or an input/output (I/O) device and throws an exception 
        /// on failure.
        /// </summary>
        /// <param name="hFile">Handle to the file or I/O device to be written to.</param>
        /// <param name="lpBuffer">Pointer to the buffer containing the data to be written to the file or device.</param>
        /// <param name="nNumberOfBytesToWrite">Number of bytes to write to the file or device.</param>
        /// <param name="lpNumberOfBytesWritten">Pointer to the actual number of bytes written.</param>
        /// <param name="lpOverlapped">Specifies a pointer to an <see cref="Win32Sys.OVERLAPPED"/> structure.</param>
        /// <remarks>
        /// This function is a thin wrapper around the underlying WriteFile function.
        /// </remarks>
        public void WriteFileX(IntPtr hFile, 
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite, 
            out uint lpNumberOfBytesWritten, 
            IntPtr lpOverlapped) {
            if (!WriteFile(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped))
                throw new WinSysException("Write file");
        }

        /// <summary>
        /// Reads data from a file or input/output (I/O) device.
        /// </summary>
        /// <param name="hFile">Handle to the file or I/O device to be read from. The file or device 
        /// must have been opened with read access.</param>
        /// <param name="lpBuffer">Pointer to the buffer that receives the data read from the file or device.</param>
        /// <param name="nNumberOfBytesToRead">Number of bytes to be read from the file or device.</param>
        /// <param name="lpNumberOfBytesRead">Pointer to the number of bytes read when using a synchronous hFile parameter.</param>
        /// <param name="lpOverlapped">Specifies a pointer to an <see cref="Win32Sys.OVERLAPPED"/> structure.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool ReadFile(
            IntPtr hFile, 
            byte[] lpBuffer,
            uint nNumberOfBytesToRead, 
            out uint lpNumberOfBytesRead, 
            IntPtr lpOverlapped);

        /// <summary>
        /// Reads data from a file or input/output (I/O) device and throws an exception on failure.
        /// </summary>
        /// <param name="hFile">Handle to the file or I/O device to be read from. The file or device 
        /// must have been opened with read access.</param>
        /// <param name="lpBuffer">Pointer to the buffer that receives the data read from the file or device.</param>
        /// <param name="nNumberOfBytesToRead">Number of bytes to be read from the file or device.</param>
        /// <param name="lpNumberOfBytesRead">Pointer to the number of bytes read when using a synchronous hFile parameter.</param>
        /// <param name="lpOverlapped">Specifies a pointer to an <see cref="Win32Sys.OVERLAPPED"/> structure.</param>
        public void ReadFileX(IntPtr hFile, 
            byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            IntPtr lpOverlapped) {
            if (!ReadFile(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped))
                throw new WinSysException("Read file");
        }

        /// <summary>
        /// Flushes the buffers of a specified file and causes all buffered data to be written 
        /// to a file.
        /// </summary>
        /// <param name="hFile">Open handle to the file whose buffer is to be flushed.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool FlushFileBuffers(IntPtr hFile);

        /// <summary>
        /// Flushes the buffers of a specified file and causes all buffered data to be written 
        /// to a file. Throws an exception on error.
        /// </summary>
        /// <param name="hFile">Open handle to the file whose buffer is to be flushed.</param>
        public void FlushFileBuffersX(IntPtr hFile) {
            if (!FlushFileBuffers(hFile))
                throw new WinSysException("Flush file");
        }

        /// <summary>
        /// Loads the specified module into the address space of the calling process.
        /// </summary>
        /// <param name="lpLibFileName">Long pointer to a null-terminated string that names 
        /// the module to load.</param>
        /// <returns>If the function succeeds, the return value is a handle to the module.</returns>
        /// <remarks>For Windows CE, use device-specific paths under <c>\Windows</c>, 
        /// <c>\Windows.CEPEG</c>, or <c>\Windows.WIN32</c>.</remarks>
        public abstract IntPtr LoadLibrary(string lpLibFileName);

        /// <summary>
        /// Loads the specified module into the address space of the calling process. If the 
        /// function fails, an exception is thrown.
        /// </summary>
        /// <param name="lpLibFileName">Name of the module to load.</param>
        /// <returns>A handle to the module.</returns>
        public IntPtr LoadLibraryX(string lpLibFileName) {
            IntPtr result = LoadLibrary(lpLibFileName);
            // Failure here is signalled by a zero handle, unlike CreateFile, which signals failure
            // with -1.
            if (result.Equals(IntPtr.Zero))
                throw new WinSysException(String.Format("Failed to load library '{0}'", lpLibFileName));
            return result;
        }

        /// <summary>
        /// Retrieves a module handle for the specified module. The module must have been 
        /// loaded by the calling process.
        /// </summary>
        /// <param name="lpModuleName">
        /// <para>Long pointer to a null-terminated string that contains the name of the module 
        /// (either a .dll or .exe file). For example, <c>"Kernel32.dll"</c> will return the 
        /// handle of the file Kernel32.dll.</para>
        /// <para>If <c>null</c>, GetModuleHandle returns a handle to the file used to create 
        /// the calling process (see <see cref="Win32Sys.CreateProcess"/>). On Windows CE, 
        /// <c>null</c> is not a valid value for <c>lpModuleName</c>.</para>
        /// </param>
        /// <returns>If the function succeeds, the return value is a module handle.</returns>
        public abstract IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Retrieves a module handle for the specified module. If the function fails, an 
        /// exception is thrown.
        /// </summary>
        /// <param name="lpModuleName">Name of the module.</param>
        /// <returns>A module handle.</returns>
        public IntPtr GetModuleHandleX(string lpModuleName) {
            // On Windows CE a null name is not valid, so null can lead to the zero result and the
            // exception below.
            IntPtr result = GetModuleHandle(lpModuleName);
            if (result.Equals(IntPtr.Zero))
                throw new WinSysException(String.Format("Failed to get library handle for '{0}'", lpModuleName));
            return result;
        }

        /// <summary>
        /// Frees the loaded dynamic-link library (DLL) module and, if necessary, decrements 
        /// its reference count. When the reference count reaches zero, the module is unloaded 
        /// from the address space of the calling process and the handle is no longer valid.
        /// </summary>
        /// <param name="hLibModule">Handle to the loaded library module. The 
        /// <see cref="Win32Sys.LoadLibrary"/> or <see cref="Win32Sys.GetModuleHandle"/> function 
        /// returns this handle.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c></returns>
        public abstract bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// Frees the loaded dynamic-link library (DLL) module. Throws an exception on failure.
        /// </summary>
        /// <param name="hLibModule">Handle to the loaded library module.</param>
        public void FreeLibraryX(IntPtr hLibModule) {
            if (!FreeLibrary(hLibModule))
                throw new WinSysException("Failed to free library.");
        }

        /// <summary>
        /// Retrieves the address of an exported function or variable from the specified dynamic-link 
        /// library (DLL).
        /// </summary>
        /// <param name="hModule">Handle to the DLL module from which the function is returned. 
        /// The <see cref="Win32Sys.LoadLibrary"/> or <see cref="Win32Sys.GetModuleHandle"/> function 
        /// returns this handle.</param>
        /// <param name="lpProcName">Pointer to a null-terminated string containing the function name, 
        /// or specifies the low word as the ordinal value of the function.</param>
        /// <returns>If the function succeeds, the return value is the address of the DLL's exported 
        /// function or variable.</returns>
        public abstract IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Retrieves the address of an exported function or variable in a DLL. If the function 
        /// fails, an exception is thrown.
        /// </summary>
        /// <param name="hModule">Handle to the DLL module from which the function is to be returned. 
        /// The <see cref="Win32Sys.LoadLibrary"/> or <see cref="Win32Sys.GetModuleHandle"/> function 
        /// returns this handle.</param>
        /// <param name="lpProcName">Pointer to a null-terminated string containing the function name, 
        /// or specifies the low word as the ordinal value of the function.</param>
        /// <returns>If the function succeeds, the return value is the address of the DLL's exported 
        /// function or variable.</returns>
        public IntPtr GetProcAddressX(IntPtr hModule, string lpProcName) {
            IntPtr result = GetProcAddress(hModule, lpProcName);
            // A zero address means the export was not found, and the message names the requested
            // entry point.
            if (result.Equals(IntPtr.Zero))
                throw new WinSysException(String.Format("Failed to dll entry point '{0}'", lpProcName));
            return result;
        }

        /// <summary>
        /// Gets the filename for the specified communications device.
        /// </summary>
        /// <param name="portNumber">Port number.</param>
        /// <returns>The filename for the specified device.</returns>
        protected abstract string GetCommDeviceFileName(int portNumber);

        /// <summary>
        /// Returns a file handle for the specified communications device that can be passed 
        /// to various comm-related functions.
        /// </summary>
        /// <param name="portNumber">Port number.</param>
        /// <returns>A file handle that can be passed to comm-related functions.</returns>
        public IntPtr OpenCommDevice(int portNumber) {
            // Resolves the device name through the shared _winsys instance rather than this one,
            // so it depends on Instance having already run. A share mode of 0 opens the port
            // exclusively. Failure is returned as InvalidHandleValue, not thrown.
            return CreateFile(_winsys.GetCommDeviceFileName(portNumber), 
                FileAccess.GENERIC_READ | FileAccess.GENERIC_WRITE, /* dwDesiredAccess = GENERIC_READ|GENERIC_WRITE */
                0,              /* dwShareMode */
                IntPtr.Zero,    /* lpSecurityAttributes */
                (uint) FileCreate.OPEN_EXISTING, /* dwCreationDisposition = OPEN_EXISTING */
                0,              /* dwFlagsAndAttributes */
                IntPtr.Zero     /* hTemplateFile */);
        }

        /// <summary>
        /// Returns a file handle for the specified communications device that can be passed to various comm-related 
        /// functions. If the function fails, an exception is thrown.
        /// </summary>
        /// <param name="portNumber">Port number.</param>
        /// <returns>A file handle for the specified communications device that can be passed to various comm-related 
        /// functions.</returns>
        public IntPtr OpenCommDeviceX(int portNumber) {
            // Same arguments as OpenCommDevice, but failure throws through CreateFileX.
            return CreateFileX(_winsys.GetCommDeviceFileName(portNumber), 
                FileAccess.GENERIC_READ | FileAccess.GENERIC_WRITE, /* dwDesiredAccess = GENERIC_READ|GENERIC_WRITE */
                0,              /* dwShareMode */
                IntPtr.Zero,    /* lpSecurityAttributes */
                (uint) FileCreate.OPEN_EXISTING, /* dwCreationDisposition = OPEN_EXISTING */
                0,              /* dwFlagsAndAttributes */
                IntPtr.Zero     /* hTemplateFile */);
        }

        /// <summary>
        /// Builds a <see cref="Win32Sys.DCB"/> structure from the device-control string.
        /// </summary>
        /// <param name="lpDCB">Pointer to a <see cref="Win32Sys.DCB"/> structure that is to be updated with device-control information.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool GetCommState(IntPtr hFile, ref DCB lpDCB);

        /// <summary>
        /// Builds a <see cref="Win32Sys.DCB"/> structure from the device-control string.
        /// </summary>
        /// <param name="lpDCB">Pointer to a <see cref="Win32Sys.DCB"/> structure that is to be updated with device-control information.</param>
        /// <returns>If the function succeeds, the return value is <c>true</c>. Throws an exception on error.</returns>
        public void GetCommStateX(IntPtr hFile, ref DCB lpDCB) {
            // lpDCB is passed by reference so that the native call can fill it in.
            if (!GetCommState(hFile, ref lpDCB)) 
                throw new WinSysException("Serial port GetCommState");
        }

        /// <summary>
        /// Configures a communications device according to the specifications in a 
        /// device-control block (a <see cref="WinSys.DCB"/> structure).
        /// </summary>
        /// <param name="lpDCB">Pointer to a <see cref="WinSys.DCB"/> structure that contains the configuration information for the specified communications device.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool SetCommState(IntPtr hFile, DCB lpDCB);

        /// <summary>
        /// Configures a communications device according to the specifications in a 
        /// device-control block (a <see cref="WinSys.DCB"/> structure). This method throws an
        /// an exception on failure.
        /// </summary>
        /// <param name="lpDCB">Pointer to a <see cref="WinSys.DCB"/> structure that contains the configuration information for the specified communications device.</param>
        public void SetCommStateX(IntPtr hFile, DCB lpDCB) {
            if (!SetCommState(hFile, lpDCB))
                throw new WinSysException("Serial port SetCommState");
        }

        /// <summary>
        /// Sets the event bit mask for the specified comm device.
        /// </summary>
        /// <param name="hFile">Handle to the communications device.</param>
        /// <param name="dwEvtMask">New value of the current event bit mask.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool SetCommMask(IntPtr hFile, uint dwEvtMask);

        /// <summary>
        /// Sets the event bit mask for the specified comm device. 
        /// </summary>
        /// <param name="hFile">Handle to the communications device.</param>
        /// <param name="dwEvtMask">New value of the current event bit mask.</param>
        public void SetCommMaskX(IntPtr hFile, uint dwEvtMask) {
            if (!SetCommMask(hFile, dwEvtMask))
                throw new WinSysException("Serial port SetCommMask");
        }

        /// <summary>
        /// Sets the driver's input and output queue sizes in bytes. The X variant throws on a false
        /// result.
        /// </summary>
        public abstract bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);
        public void SetupCommX(IntPtr hFile, uint dwInQueue, uint dwOutQueue) {
            if (!SetupComm(hFile, dwInQueue, dwOutQueue)) 
                throw new WinSysException("Serial port SetupComm");
        }

        /// <summary>
        /// Each X wrapper below calls the matching abstract method and converts a false result into
        /// a WinSysException that names the operation.
        /// </summary>
        public abstract bool SetCommTimeouts(IntPtr hFile, COMMTIMEOUTS lpCommTimeouts);
        public void SetCommTimeoutsX(IntPtr hFile, COMMTIMEOUTS lpCommTimeouts) {
            if (!SetCommTimeouts(hFile, lpCommTimeouts))
                throw new WinSysException("Serial port SetCommTimeouts");
        }

        public abstract bool GetCommTimeouts(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts); 
        public void GetCommTimeoutsX(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts) {
            if (!GetCommTimeouts(hFile, out lpCommTimeouts))
                throw new WinSysException("Serial port GetCommTimeouts");
        }

        /// <summary>
        /// lpErrors receives the CommError bits and lpStat receives the queue counts and hold
        /// flags.
        /// </summary>
        public abstract bool ClearCommError(IntPtr hFile, out uint lpErrors, out COMSTAT lpStat);
        public void ClearCommErrorX(IntPtr hFile, out uint lpError, out COMSTAT lpStat) {
            if (!ClearCommError(hFile, out lpError, out lpStat))
                throw new WinSysException("Serial port ClearCommError");
        }

        /// <summary>
        /// dwFlags is a combination of the Purge constants.
        /// </summary>
        public abstract bool PurgeComm(IntPtr hFile, uint dwFlags);
        public void PurgeCommX(IntPtr hFile, uint dwFlags) {
            if(!PurgeComm(hFile, dwFlags))
                throw new WinSysException("Serial port PurgeComm");
        }

        /// <summary>
        /// dwFunc is one of the EscapeComm values cast to uint.
        /// </summary>
        public abstract bool EscapeCommFunction(IntPtr hFile, uint dwFunc);
        public void EscapeCommFunctionX(IntPtr hFile, uint dwFunc) {
            if (!EscapeCommFunction(hFile, dwFunc)) 
                throw new WinSysException("Serial port EscapeCommFunction");
        }

        /// <summary>
        /// lpModemStat receives ModemStatus bits. On CE only the CTS, DSR, ring and RLSD bits are
        /// reported.
        /// </summary>
        public abstract bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
        public void GetCommModemStatusX(IntPtr hFile, out uint lpModemStat) {
            if (!GetCommModemStatus(hFile, out lpModemStat))
                throw new WinSysException("Serial port GetCommModemStatus");
        }

        public abstract bool SetCommBreak(IntPtr hFile);
        public void SetCommBreakX(IntPtr hFile) {
            if (!SetCommBreak(hFile)) 
                throw new WinSysException("Serial port SetCommBreak");
        }

        public abstract bool ClearCommBreak(IntPtr hFile);
        public void ClearCommBreakX(IntPtr hFile) {
            if (!ClearCommBreak(hFile)) 
                throw new WinSysException("Serial port ClearCommBreak");
        }


        // heap management
        /// <summary>
        /// Creates a private heap object that can be used by the calling process. The function reserves 
        /// space in the virtual address space of the process and allocates physical storage for a 
        /// specified initial portion of this block.
        /// </summary>
        /// <param name="flOptions">
        /// The optional mode of the new heap. This parameter can be one or more of the <see cref="Heap"/> 
        /// constants.</param>
        /// <param name="dwInitialSize">
        /// The initial size of the heap. This parameter is the initial storage allocated. If flOptions 
        /// is <see cref="Heap.HEAP_GENERATE_EXCEPTIONS"/>, an exception is raised when this value is 
        /// not sufficient.
        /// </param>
        /// <param name="dwMaximumSize">
        /// The maximum size of the heap. If this value is nonzero, the heap is of a fixed size. If this 
        /// value is zero, the heap can grow dynamically as needed by enlarging the address space 
        /// region reserved for it; subsequently, if blocks are freed from the end of the heap, 
        /// the heap shrinks again.*
        /// </param>
        /// <returns>If the function succeeds, the return value is a <see cref="IntPtr"/> handle 
        /// to the newly created heap. </returns>
        public abstract IntPtr HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize);
        /// <summary>
        /// A zero handle means the heap could not be created.
        /// </summary>
        public IntPtr HeapCreateX(uint flOptions, uint dwInitialSize, uint dwMaximumSize) {
            IntPtr result = HeapCreate(flOptions, dwInitialSize, dwMaximumSize);
            if (result.Equals(IntPtr.Zero)) 
                throw new WinSysException("Failed to create heap");
            return result;
        }

        /// <summary>
        /// Destroys a private heap object created by calling the <see cref="WinSys.HeapCreate"/> function.
        /// </summary>
        /// <param name="hHeap">Handle to the heap to destroy.</param>
        /// <returns><c>true</c> if the function succeeds; otherwise, <c>false</c>.</returns>
        public abstract bool HeapDestroy(IntPtr hHeap);
        public void HeapDestroyX(IntPtr hHeap) {
            if (!HeapDestroy(hHeap))
                throw new WinSysException("Failed to destroy heap");
        }

        public abstract IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes);
        public IntPtr HeapAllocX(IntPtr hHeap, uint dwFlags, uint dwBytes) {
            // A zero pointer is treated as allocation failure, including when dwBytes is 0.
            IntPtr result = HeapAlloc(hHeap, dwFlags, dwBytes);
            if (result.Equals(IntPtr.Zero)) 
                throw new WinSysException("Failed to alloc from heap");
            return result;
        }

        public abstract bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
        public void HeapFreeX(IntPtr hHeap, uint dwFlags, IntPtr lpMem) {
            if (!HeapFree(hHeap, dwFlags, lpMem))
                throw new WinSysException("Failed to free heap memory");
        }


        /// <summary>
        /// Implementations choose between the desktop and CE native layouts and copy the result
        /// into OsVersionInfo.
        /// </summary>
        public abstract bool GetVersionEx(out OsVersionInfo lpVersionInfo);

        public OsVersionInfo GetVersionExX() {
            OsVersionInfo info;
            // Throws without a message. The exception's default construction supplies the details.
            if (!GetVersionEx(out info))
                throw new WinSysException();
            return info;
        }


        /// <summary>
        /// Returns the error saved by the runtime after the last interop call marked to record it,
        /// so it must be read before any other such call overwrites it.
        /// </summary>
        public static int GetLastError() {
            return Marshal.GetLastWin32Error();
        }

        public abstract int FormatMessageSimple(int dwFlags, IntPtr lpSource, int dwMessageId, 
                                                int dwLanguageId, out string lpBuffer);

        /// <summary>
        /// Asks for a system message with inserts ignored, so that messages containing placeholders
        /// are not expanded against missing arguments.
        /// </summary>
        public unsafe string GetErrorText(int errorCode) {
            // Use flags FORMAT_MESSAGE_FROM_SYSTEM|FORMAT_MESSAGE_IGNORE_INSERTS.
            string result;
            // A return of 0 means no characters were produced, and in that case the text falls
            // back to the code in decimal and hex. For example, code 5 becomes "System API error:
            // 5 (5)".
            if (FormatMessageSimple(FormatMessage.FORMAT_MESSAGE_FROM_SYSTEM |
                                     FormatMessage.FORMAT_MESSAGE_IGNORE_INSERTS, 
                                    IntPtr.Zero,
                                    errorCode,
                                    0,  // language: Neutral
                                    out result) == 0)
                result = "System API error: " + errorCode + String.Format(" ({0:X})", errorCode);
            return result;
        }


        /// <summary>
        /// -1 as a handle value, which is the failure result CreateFile returns. It is compared by
        /// value in CreateFileX.
        /// </summary>
        private static IntPtr invalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Access rights for the object.
        /// </summary>
        public class FileAccess {
            /// <summary>
            /// Read access. 
            /// </summary>
            public const uint GENERIC_READ = 0x80000000;
            /// <summary>
            /// Write access. 
            /// </summary>
            public const uint GENERIC_WRITE = 0x40000000;
        }


        /// <summary>
        /// Sharing mode for the object, which can be read, write, both, or not shared.
        /// </summary>
        public class FileShare {
            /// <summary>
            /// Enables subsequent open operations on the object to request read access. Otherwise, 
            /// other processes cannot open the object if they request read access. If this flag 
            /// is not specified, but the object has been opened for read access, the function fails.
            /// </summary>
            public const uint FILE_SHARE_READ = 0x00000001;

            /// <summary>
            /// Enables subsequent open operations on the object to request write access. Otherwise, 
            /// other processes cannot open the object if they request write access. If this flag 
            /// is not specified, but the object has been opened for write access, the function fails.
            /// </summary>
            public const uint FILE_SHARE_WRITE = 0x00000002;

            /// <summary>
            /// Not supported; must be zero.
            /// </summary>
            public const uint FILE_SHARE_DELETE = 0x00000004;
        }

        /// <summary>
        /// Creation disposition of a file or other object.
        /// </summary>
        public enum FileCreate {
            /// <summary>
            /// Creates a new file. The function fails if a specified file exists.
            /// </summary>
            CREATE_NEW = 1, 
            /// <summary>
            /// Creates a new file. If a file exists, it is overwritten.
            /// </summary>
            CREATE_ALWAYS = 2,
            /// <summary>
            /// Opens a file. The function fails if the file does not exist.
            /// </summary>
            OPEN_EXISTING = 3,
            /// <summary>
            /// Opens a file, always. If a file does not exist, the function creates a file as 
            /// if dwCreationDisposition were <c>CREATE_NEW</c>.  
            /// </summary>
            OPEN_ALWAYS = 4,
            /// <summary>
            /// Opens a file and truncates it so that its size is zero bytes, <c>CREATE</c>. 
            /// The calling process must open the file with at least <see cref="FileAccess.GENERIC_WRITE"/> 
            /// access. The function fails if file does not exist.
            /// </summary>
            TRUNCATE_EXISTING = 5,
        }


        /// <summary>
        /// Parity schemes that can be used to detect transmission errors.
        /// </summary>
        public enum Parity {
            /// <summary>
            /// No parity bit is sent, and any parity bit received is ignored.
            /// </summary>
            NOPARITY = 0,
            /// <summary>
            /// The parity bit, if present, is 1 if there is an odd number of 1s in the data bits.
            /// </summary>
            ODDPARITY = 1,
            /// <summary>
            /// The parity bit, if present, is 1 if there is an even number of 1s in the data bits.
            /// </summary>
            EVENPARITY = 2,
            /// <summary>
            /// The parity bit is set to 1, if present.
            /// </summary>
            MARKPARITY = 3,
            /// <summary>
            /// The parity bit is set to 0, if present.
            /// </summary>
            SPACEPARITY = 4,
        }

        /// <summary>
        /// Number of stop bits.
        /// </summary>
        public enum StopBit {
            /// <summary>
            /// 1 stop bit.
            /// </summary>
            ONESTOPBIT = 0,
            /// <summary>
            /// 1.5 stop bits.
            /// </summary>
            ONE5STOPBITS = 1,
            /// <summary>
            /// 2 stop bits. 
            /// </summary>
            TWOSTOPBITS = 2,
        }


        /// <summary>
        /// Types of Data Terminal Ready (DTR) flow control.
        /// </summary>
        public enum DtrControl {
            /// <summary>
            /// Disables the DTR line when the device is opened and leaves it disabled.
            /// </summary>
            DTR_CONTROL_DISABLE = 0,
            /// <summary>
            /// Enables the DTR line when the device is opened and leaves it on.
            /// </summary>
            DTR_CONTROL_ENABLE = 1,
            /// <summary>
            /// Enables DTR handshaking. If handshaking is enabled, it is an error for the application 
            /// to adjust the line by using the <see cref="Win32Sys.EscapeCommFunction"/> method.
            /// </summary>
            DTR_CONTROL_HANDSHAKE = 2,
        }


        /// <summary>
        /// Types of flow control used for ready to send (RTS).
        /// </summary>
        public enum RtsControl {
            /// <summary>
            /// Disables the RTS line when device is opened and leaves it disabled.
            /// </summary>
            RTS_CONTROL_DISABLE = 0,
            /// <summary>
            /// Enables the RTS line when device is opened and leaves it on.
            /// </summary>
            RTS_CONTROL_ENABLE = 1,
            /// <summary>
            /// Enables RTS handshaking. The driver raises the RTS line when the "type-ahead" 
            /// (input) buffer is less than one-half full and lowers the RTS line when the 
            /// buffer is more than three-quarters full. If handshaking is enabled, it is an 
            /// error for the application to adjust the line by using the 
            /// <see cref="Win32Sys.EscapeCommFunction"/> method.
            /// </summary>
            RTS_CONTROL_HANDSHAKE = 2,
            /// <summary>
            /// Specifies that the RTS line will be high if bytes are available for 
            /// transmission. After all buffered bytes have been sent, the RTS line will be low.
            /// </summary>
            RTS_CONTROL_TOGGLE = 3,
        }


        /// <summary>
        /// Flags for use with PurgeComm.
        /// </summary>
        public class Purge {
            /// <summary>
            /// Terminates all outstanding overlapped read operations and returns immediately, 
            /// even if the read operations have not been completed. 
            /// </summary>
            public const uint PURGE_RXABORT = 0x0002;
            /// <summary>
            /// Terminates all outstanding overlapped write operations and returns immediately, 
            /// even if the write operations have not been completed.
            /// </summary>
            public const uint PURGE_TXABORT = 0x0001;
            /// <summary>
            /// Clears the input buffer (if the driver has one).
            /// </summary>
            public const uint PURGE_RXCLEAR = 0x0008;
            /// <summary>
            /// Clears the output buffer (if the driver has one).
            /// </summary>
            public const uint PURGE_TXCLEAR = 0x0004;
        }


        /// <summary>
        /// Events values (WaitCommEvent, SetCommMask, GetCommMask)
        /// </summary>
        public class CommEvent {
            /// <summary>
            /// A character was received and placed in the input buffer. 
            /// </summary>
            public const uint EV_RXCHAR = 0x00000001;
            /// <summary>
            /// The event character was received and placed in the input buffer.
            /// </summary>
            public const uint EV_RXFLAG = 0x00000002;
            /// <summary>
            /// The last character in the output buffer was sent. (This does not indicate that 
            /// the UART device has completed transmitting the character.)
            /// </summary>
            public const uint EV_TXEMPTY = 0x00000004;
            /// <summary>
            /// The CTS (clear-to-send) signal changed state.
            /// </summary>
            public const uint EV_CTS = 0x00000008;
            /// <summary>
            /// The DSR (data-set-ready) signal changed state. 
            /// </summary>
            public const uint EV_DSR = 0x00000010;
            /// <summary>
            /// The RLSD (receive-line-signal-detect) signal changed state. 
            /// </summary>
            public const uint EV_RLSD = 0x00000020;
            /// <summary>
            /// A break was detected on input.
            /// </summary>
            public const uint EV_BREAK = 0x00000040;
            /// <summary>
            /// A line-status error occurred. Line-status errors are <see cref="Win32Sys.CommError.CE_FRAME"/>, 
            /// <see cref="Win32Sys.CommError.CE_OVERRUN"/>, and <see cref="Win32Sys.CommError.CE_RXPARITY"/>.
            /// </summary>
            public const uint EV_ERR = 0x00000080;
            /// <summary>
            /// A ring indicator was detected.
            /// </summary>
            public const uint EV_RING = 0x00000100;

            /// <summary>
            /// A printer error occurred. 
            /// </summary>
            public const uint EV_PERR = 0x00000200;
            /// <summary>
            /// Reserved; do not use.
            /// </summary>
            public const uint EV_RX80FULL = 0x00000400;
            /// <summary>
            /// Provider specific event occurred.
            /// </summary>
            public const uint EV_EVENT1 = 0x00000800;
            /// <summary>
            /// Provider specific event occurred.
            /// </summary>
            public const uint EV_EVENT2 = 0x00001000;
        }


        /// <summary>
        /// Flags for use with ClearCommError.
        /// </summary>
        public class CommError {
            /// <summary>
            /// The hardware detected a framing error.
            /// </summary>
            public const uint CE_FRAME      = 0x0008;
            /// <summary>
            /// A character-buffer overrun has occurred. The next character is lost.
            /// </summary>
            public const uint CE_OVERRUN    = 0x0002;
            /// <summary>
            /// The hardware detected a parity error.
            /// </summary>
            public const uint CE_RXPARITY   = 0x0004;
            /// <summary>
            /// An input buffer overflow has occurred. There is either no room in the 
            /// input buffer, or a character was received after the end-of-file (EOF) character.
            /// </summary>
            public const uint CE_RXOVER     = 0x0001;
            /// <summary>
            /// The hardware detected a break condition.
            /// </summary>
            public const uint CE_BREAK      = 0x0010;
            /// <summary>
            /// The application tried to transmit a character, but the output buffer was full.
            /// </summary>
            public const uint CE_TXFULL     = 0x0100;
            /// <summary>
            /// The hardware detected a parallel-printer timeout condition.
            /// </summary>
            public const uint CE_PTO        = 0x0200;
            /// <summary>
            /// The hardware detected an I/O error during parallel-printer transmission.
            /// </summary>
            public const uint CE_IOE        = 0x0400;
            /// <summary>
            /// The hardware detected a parallel-printer device-not-selected condition.
            /// </summary>
            public const uint CE_DNS        = 0x0800;
            /// <summary>
            /// The hardware detected a parallel printer out-of-paper condition.
            /// </summary>
            public const uint CE_OOP        = 0x1000;
            /// <summary>
            /// The requested mode is not supported, or the share password is invalid. This error value
            /// is only returned if the application attempted to open the COM port using extended 
            /// functionality that is supported only on Windows Mobile-based devices, as opposed to 
            /// standard Win32 serial port communication functionality, which is supported on all 
            /// versions of Windows CE and Windows.
            /// </summary>
            public const uint CE_MODE       = 0x8000;
        }


        /// <summary>
        /// Flags that control the modem status. These can be combined with the bitwise OR operator 
        /// to build a comma-separated list of flags. Windows CE and Windows Mobile-based devices 
        /// return only the <c>MS_CTS_ON</c>, <c>MS_DSR_ON</c>, <c>MS_RING_ON</c>, 
        /// and <c>MS_RLSD_ON</c> flags.
        /// </summary>
        public class ModemStatus {
            /// <summary>
            /// The CTS (clear-to-send) signal is on.
            /// </summary>
            public const uint MS_CTS_ON     = 0x0010;
            /// <summary>
            /// The RLSD (receive-line-signal-detect) signal is on.
            /// </summary>
            public const uint MS_RLSD_ON    = 0x0080;
            /// <summary>
            /// The ring indicator signal is on.
            /// </summary>
            public const uint MS_RING_ON    = 0x0040;
            /// <summary>
            /// The DSR (data-set-ready) signal is on.
            /// </summary>
            public const uint MS_DSR_ON     = 0x0020;
        }


        /// <summary>
        /// Values that you can pass to the <see cref="Win32Sys.EscapeCommFunction"/> function.
        /// </summary>
        public enum EscapeComm {
            /// <summary>
            /// This function simulates the transmission of an XOFF character (ASCII DC3).
            /// </summary>
            SETXOFF     = 1,
            /// <summary>
            /// This function causes the transmission character to be placed at the fronnt of the transmit queue, as though it 
            /// were the next character to be transmitted. That means that it will be sent regardless of whether or not 
            /// transmission is stopped for some reason.
            /// </summary>
            SETXON      = 2,
            /// <summary>
            /// Sets the RTS (request-to-send) signal.
            /// </summary>
            SETRTS      = 3,
            /// <summary>
            /// Clears the RTS (request-to-send) signal.
            /// </summary>
            CLRRTS      = 4,
            /// <summary>
            /// Sets the DTR (data-terminal-ready) signal.
            /// </summary>
            SETDTR      = 5,
            /// <summary>
            /// Clears the DTR (data-terminal-ready) signal.
            /// </summary>
            CLRDTR      = 6,
            /// <summary>
            /// Windows CE supports this value, but it has no effect.
            /// </summary>
            RESETDEV    = 7,
            /// <summary>
            /// Suspends character transmission and places the transmission line in a 
            /// break state until the <see cref="Win32Sys.EscapeCommFunction"/> function is 
            /// called (with the <b>CLRBREAK</b> value).
            /// </summary>
            SETBREAK    = 8,
            /// <summary>
            /// Restores character transmission and places the transmission line in 
            /// a nonbreak state.
            /// </summary>
            CLRBREAK    = 9,
        }


        /// <summary>
        /// Field order and sizes must match the native device-control block exactly, because the
        /// whole object is marshalled sequentially. Adding, removing or reordering a field changes
        /// the layout the native call sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class sysDCB {
            /// <summary>
            /// The length of the structure, in bytes.
            /// </summary>
            protected uint DCBLength = (uint) Marshal.SizeOf(typeof(sysDCB));
            /// <summary>
            /// Baudrate at which the communications device operates.
            /// </summary>
            public uint BaudRate = 0;

            /// <summary>
            /// Holds the packed boolean and two-bit flags that DCB reads and writes by bit
            /// position.
            /// </summary>
            protected uint Flags = 0;

            /// <summary>
            /// Reserved, but it still occupies its slot and must stay to keep the following fields
            /// at the right offsets.
            /// </summary>
            public short wReserved = 0;

            public short XonLim = 0;

            public short XoffLim = 0;

            public byte ByteSize = 0;

            protected byte intParity = 0;

            protected byte intStopBits = 0;

            public byte XonChar = 0;

            public byte XoffChar = 0;

            public byte ErrorChar = 0;

            public byte EofChar = 0;

            public byte EvtChar = 0;

            /// <summary>
            /// Trailing reserved field that completes the native layout. Removing it changes the
            /// marshalled size.
            /// </summary>
            public short wReserved1 = 0;
        }


        /// <summary>
        /// Adds typed accessors over the packed Flags word and the byte-sized parity and stop-bit
        /// fields of sysDCB. It declares no fields of its own, so the marshalled layout stays that
        /// of sysDCB.
        /// </summary>
        public class DCB : sysDCB {
            /// <summary>
            /// Each boolean flag in the packed Flags word is one bit at the given position, and 1
            /// &lt;&lt; pos must stay below 32.
            /// </summary>
            private bool getFlagBit(int pos) {
                uint mask = (uint)(1 << pos);
                return (Flags & mask)!=0;
            }
            /// <summary>
            /// Sets or clears a single bit and leaves every other bit of Flags unchanged.
            /// </summary>
            private void setFlagBit(int pos, bool val) {
                uint mask = (uint)(1 << pos);
                if (val)
                    Flags |= mask;
                else
                    Flags &= ~mask;
            }

            /// <summary>
            /// Reads a two-bit field starting at bit pos and shifts it down to 0..3. For example,
            /// Flags 0x2000 with pos 12 yields 2.
            /// </summary>
            private uint getFlag2Bits(int pos) {
                uint mask = (uint)(3 << pos);
                uint val = (Flags & mask);
                return (uint)(val >> pos);
            }
            /// <summary>
            /// Clears the two-bit field first, then ORs in the new value masked to two bits, so a
            /// value above 3 cannot spill into the neighbouring flag bits. For example, pos 12 and
            /// value 2 clear bits 12 and 13 and then set only bit 13.
            /// </summary>
            private void setFlag2Bits(int pos, uint val) {
                uint mask1 = (uint)(3 << pos);
                uint mask2 = ((uint)(val & 3) << pos);
                Flags &= ~mask1;
                Flags |= mask2;
            }


            /// <summary>
            /// Bit 0 of Flags.
            /// </summary>
            public bool fBinary {
                get { return getFlagBit(0); }
                set { setFlagBit(0, value); }
            }
            public bool fParity {
                get { return getFlagBit(1); }
                set { setFlagBit(1, value); }
            }
            public bool fOutxCtsFlow {
                get { return getFlagBit(2); }
                set { setFlagBit(2, value); }
            }
            public bool fOutxDsrFlow {
                get { return getFlagBit(3); }
                set { setFlagBit(3, value); }
            }
            /// <summary>
            /// A two-bit field at bits 4 and 5, so it holds one of the DtrControl values 0..2 and
            /// bit 6 starts the next flag.
            /// </summary>
            public DtrControl fDtrControl {
                get { return (DtrControl)getFlag2Bits(4); }
                set { setFlag2Bits(4, (uint)value); }
            }
            public bool fDsrSensitivity {
                get { return getFlagBit(6); }
                set { setFlagBit(6, value); }
            }
            public bool fTXContinueOnXoff {
                get { return getFlagBit(7); }
                set { setFlagBit(7, value); }
            }
            public bool fOutX {
                get { return getFlagBit(8); }
                set { setFlagBit(8, value); }
            }
            public bool fInX {
                get { return getFlagBit(9); }
                set { setFlagBit(9, value); }
            }
            public bool fErrorChar {
                get { return getFlagBit(10); }
                set { setFlagBit(10, value); }
            }
            public bool fNull {
                get { return getFlagBit(11); }
                set { setFlagBit(11, value); }
            }
            /// <summary>
            /// A two-bit field at bits 12 and 13, which has room for all four RtsControl values
            /// 0..3.
            /// </summary>
            public RtsControl fRtsControl {
                get { return (RtsControl)getFlag2Bits(12); }
                set { setFlag2Bits(12, (uint)value); }
            }
            /// <summary>
            /// Bit 14 is the highest flag bit this class exposes. The bits above it are never
            /// touched here.
            /// </summary>
            public bool fAbortOnError {
                get { return getFlagBit(14); }
                set { setFlagBit(14, value); }
            }

            /// <summary>
            /// Stored as a byte in the marshalled layout and cast through int, so only values that
            /// fit in a byte survive the round trip.
            /// </summary>
            public StopBit StopBits {
                get { return (StopBit)(int)intStopBits; }
                set { intStopBits = (byte)(int)value; }
            }
            /// <summary>
            /// Stored as the byte intParity. The enum values 0..4 fit in it without loss.
            /// </summary>
            public Parity Parity{
                get { return (Parity)(int)intParity; }
                set { intParity = (byte)(int)value; }
            }

        }


        /// <summary>
        /// Contains information about a COM device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COMSTAT {
            /// <summary>
            /// Holds packed status bits that are read through the properties below. It must stay
            /// first so that cbInQue and cbOutQue land at their native offsets.
            /// </summary>
            private uint Flags;

            /// <summary>
            /// Contains the number of characters received by the serial driver and not yet read.
            /// </summary>
            public uint cbInQue;

            /// <summary>
            /// Contains the number of characters waiting for transmission.
            /// </summary>
            public uint cbOutQue;


            /// <summary>
            /// Same single-bit access as in DCB, applied to the COMSTAT flags word.
            /// </summary>
            private bool getFlagBit(int pos) {
                uint mask = (uint)(1 << pos);
                return (Flags & mask)!=0;
            }
            private void setFlagBit(int pos, bool val) {
                uint mask = (uint)(1 << pos);
                if (val)
                    Flags |= mask;
                else
                    Flags &= ~mask;
            }

            /// <summary>
            /// If this member is <c>true</c>, transmission is waiting for the CTS (clear-to-send) signal 
            /// to be sent.
            /// </summary>
            public bool fCtsHold {
                // Bit 0 of the COMSTAT flags. The other hold and state bits follow in order up to
                // bit 6.
                get { return getFlagBit(0); }
                set { setFlagBit(0, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, transmission is waiting for the DSR (data-set-ready) signal to be sent.
            /// </summary>
            public bool fDsrHold {
                get { return getFlagBit(1); }
                set { setFlagBit(1, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, transmission is waiting for the RLSD (receive-line-signal-detect) signal to be sent.
            /// </summary>
            public bool fRlsdHold {
                get { return getFlagBit(2); }
                set { setFlagBit(2, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, transmission is waiting because the XOFF character 
            /// was received.
            /// </summary>
            public bool fXoffHold {
                get { return getFlagBit(3); }
                set { setFlagBit(3, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, transmission is waiting because the XOFF character was 
            /// transmitted. (Transmission halts when the XOFF character is transmitted to a system 
            /// that takes the next character as XON, regardless of the actual character.)
            /// </summary>
            public bool fXoffSent {
                get { return getFlagBit(4); }
                set { setFlagBit(4, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, the EOF character has been received.
            /// </summary>
            public bool fEof {
                get { return getFlagBit(5); }
                set { setFlagBit(5, value); }
            }

            /// <summary>
            /// If this member is <c>true</c>, there is a character queued for transmission 
            /// that has come to the front of the output buffer. The driver will send the character 
            /// then resume normal processing. 
            /// </summary>
            public bool fTxim {
                get { return getFlagBit(6); }
                set { setFlagBit(6, value); }
            }

        }


        public class FormatMessage {
            /// <summary>
            /// The function allocates a buffer large enough to hold the formatted message, 
            /// and places a pointer to the allocated buffer at the address specified 
            /// by <c>lpBuffer</c>. The <c>nSize</c> parameter specifies the minimum number of 
            /// characters to allocate for an output message buffer. The caller should use the 
            /// <see cref="Marshal.FreeHGlobal"/> function to free the buffer when it is no longer needed.
            /// </summary>
            public const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;

            /// <summary>
            /// Insert sequences in the message definition are to be ignored and passed through 
            /// to the output buffer unchanged. Use this flag _without_ the <see cref="WinSys.FormatMessage.FORMAT_MESSAGE_ARGUMENT_ARRAY"/> 
            /// flag, which causes the function to ignore the <c>Arguments</c> parameter.
            /// </summary>
            public const int FORMAT_MESSAGE_IGNORE_INSERTS      = 0x00000200;

            /// <summary>
            /// The <c>lpSource</c> parameter is a pointer to a null-terminated message definition. 
            /// The message definition may contain insert sequences, just as the message text in a 
            /// message table resource may.
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_STRING         = 0x00000400;

            /// <summary>
            /// The <c>lpSource</c> parameter is a module handle containing the message-table 
            /// resource(s) to search. If this lpSource handle is <c>IntPtr.Zero</c>, the current 
            /// process's application image file will be searched. This flag cannot be used with 
            /// <see cref="WinSys.FormatMessage.FORMAT_MESSAGE_FROM_STRING"/>.
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_HMODULE        = 0x00000800;

            /// <summary>
            /// The function should search the system message-table resource(s) for the 
            /// requested message. If this flag is specified with 
            /// <see cref="WinSys.FormatMessage.FORMAT_MESSAGE_FROM_HMODULE"/>, the function searches the 
            /// system message table if the message is not found in the module that the <c>lpSource</c> 
            /// parameter specifies. If this flag is specified, an application can pass the result of 
            /// the <see cref="Marshal.GetLastWin32Error"/> function to retrieve the message text for 
            /// a system-defined error. 
            /// </summary>
            public const int FORMAT_MESSAGE_FROM_SYSTEM         = 0x00001000;

            /// <summary>
            /// The <c>Arguments</c> parameter is not a pointer to a variable list of argument 
            /// values, but rather is a pointer to an array of <b>int</b>s. 
            /// </summary>
            public const int FORMAT_MESSAGE_ARGUMENT_ARRAY      = 0x00002000;

            /// <summary>
            /// Bits 0 through 7 of the <c>dwFlags</c> parameter contain the 
            /// width at to which to break lines in the output message. To ensure that no 
            /// line exceeds a specified width, set these bits to the appropriate value; 
            /// the function parses the output message and automatically breaks lines 
            /// at or before the specified line width. This value cannot exceed 254 characters. 
            /// Use bitwise AND to extract this value from the <c>dwFlags</c> parameter.
            /// </summary>
            public const int FORMAT_MESSAGE_MAX_WIDTH_MASK      = 0x000000FF;
        }


        /// <summary>
        /// CharSet.Auto makes szCSDVersion marshal as ANSI or Unicode depending on the platform,
        /// and the size stored in the constructor follows that choice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal class OSVERSIONINFO {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            /// <summary>
            /// A fixed buffer of 128 characters embedded in the struct. Changing SizeConst changes
            /// the size reported to the native call.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
            public string szCSDVersion;

            /// <summary>
            /// The size field has to be set before the native call, which uses it to tell which
            /// structure version it was given.
            /// </summary>
            public OSVERSIONINFO() {
                dwMajorVersion = 0;
                dwMinorVersion = 0;
                dwBuildNumber = 0;
                dwPlatformId = 0;
                szCSDVersion = null;
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
            }
        }

        /// <summary>
        /// Has the same leading fields as OSVERSIONINFO but no szCSDVersion buffer, so its
        /// marshalled size is smaller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal class OSVERSIONINFO_CE {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            public OSVERSIONINFO_CE() {
                dwMajorVersion = 0;
                dwMinorVersion = 0;
                dwBuildNumber = 0;
                dwPlatformId = 0;
                // Reports the smaller size of this layout, without the service-pack string.
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO_CE));
            }
        }

        /// <summary>
        /// Contains version information for the current operating system.
        /// </summary>
        public class OsVersionInfo {
            /// <summary>
            /// Major version number of the operating system. For example, for Windows CE 3.0, the value would be 3.
            /// </summary>
            public int dwMajorVersion;
            /// <summary>
            /// Minor version number of the operating system. For example, for Windows CE 3.0, the value would be 0.
            /// </summary>
            public int dwMinorVersion;
            /// <summary>
            /// Build number of the operating system. In Windows CE, the low-order word contains the build number 
            /// whereas the high-order word contains information about the OEM version (even build numbers are for release builds, 
            /// odd build numbers are for checked builds).
            /// </summary>
            public int dwBuildNumber;
            /// <summary>
            /// Operating system platform. Windows CE always sets this member to <see cref="PlatformCE.VER_PLATFORM_WIN32_CE"/>.
            /// </summary>
            public int dwPlatformId;
            /// <summary>
            /// Null-terminated string such as "Service Pack 2".
            /// </summary>
            public string szCSDVersion;


            /// <summary>
            /// Copies the native fields into the public, platform-neutral result.
            /// </summary>
            internal void Set(OSVERSIONINFO info) {
                dwMajorVersion = info.dwMajorVersion;
                dwMinorVersion = info.dwMinorVersion;
                dwBuildNumber = info.dwBuildNumber;
                dwPlatformId = info.dwPlatformId;
                szCSDVersion = info.szCSDVersion;
            }

            /// <summary>
            /// This layout has no service-pack string, so szCSDVersion is set to an empty string
            /// rather than left null.
            /// </summary>
            internal void Set(OSVERSIONINFO_CE info) {
                dwMajorVersion = info.dwMajorVersion;
                dwMinorVersion = info.dwMinorVersion;
                dwBuildNumber = info.dwBuildNumber;
                dwPlatformId = info.dwPlatformId;
                szCSDVersion = "";
            }

            /// <summary>
            /// Overrides <see cref="Object.ToString"/>.
            /// </summary>
            public override string ToString() {
                // szCSDVersion can be null here when the native call returned no text.
                // String.Format prints a null argument as empty.
                object[] arr = {dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId, szCSDVersion};
                return String.Format("Version {0}.{1}, Build {2}, Platform {3}, CSD {4}", arr);
            }
        }

        /// <summary>
        /// The field order follows the native timeout structure: three read values, then two write
        /// values.
        /// </summary>
        public struct COMMTIMEOUTS {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }
    } // class WinSys

} // end namespace
