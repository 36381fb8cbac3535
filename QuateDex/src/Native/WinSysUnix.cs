/*
 * Implements the WinSys operations on Linux and other Unix systems under Mono through libc: file
 * handles are file descriptors, COMn is the tty /dev/ttyS(n-1), and the comm calls map onto
 * termios, poll and the modem-line ioctls. ReadFile follows the COMMTIMEOUTS rules of the Windows
 * call: a total timeout of multiplier times count plus constant, and an interval timeout between
 * two bytes once the first has come. The heap calls hand out zeroed global memory. Calls that have
 * no Unix counterpart (printer escapes, Windows logon) report failure.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native
{
	/// <summary>
	/// Answers each Windows call with its POSIX counterpart on the file descriptor carried in the
	/// handle value. Results come back in the Windows convention of true or false,
	/// InvalidHandleValue, or a byte count. Comm state is handled as a raw termios block:
	/// GetCommState decodes its control-flag word and output speed into a DCB, and SetCommState
	/// starts from raw mode and rebuilds them. Comm timeouts never reach the driver.
	/// SetCommTimeouts stores them per handle, ReadFile applies them byte by byte through poll, and
	/// CloseHandle drops them.
	/// </summary>
	internal class WinSysUnix : WinSys
	{
		[DllImport("libc", EntryPoint = "open", SetLastError = true)]
		private static extern int _open(string path, int flags);
		[DllImport("libc", EntryPoint = "close", SetLastError = true)]
		private static extern int _close(int fd);
		[DllImport("libc", EntryPoint = "read", SetLastError = true)]
		private static extern IntPtr _read(int fd, byte[] buf, IntPtr count);
		[DllImport("libc", EntryPoint = "write", SetLastError = true)]
		private static extern IntPtr _write(int fd, byte[] buf, IntPtr count);
		[DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
		private static extern int _fsync(int fd);
		[DllImport("libc", EntryPoint = "tcdrain", SetLastError = true)]
		private static extern int _tcdrain(int fd);
		[DllImport("libc", EntryPoint = "poll", SetLastError = true)]
		private static extern int _poll(long[] fds, uint nfds, int timeout);
		[DllImport("libc", EntryPoint = "tcgetattr", SetLastError = true)]
		private static extern int _tcgetattr(int fd, byte[] termios);
		[DllImport("libc", EntryPoint = "tcsetattr", SetLastError = true)]
		private static extern int _tcsetattr(int fd, int action, byte[] termios);
		[DllImport("libc", EntryPoint = "cfmakeraw")]
		private static extern void _cfmakeraw(byte[] termios);
		[DllImport("libc", EntryPoint = "cfsetspeed", SetLastError = true)]
		private static extern int _cfsetspeed(byte[] termios, uint speed);
		[DllImport("libc", EntryPoint = "cfgetospeed")]
		private static extern uint _cfgetospeed(byte[] termios);
		[DllImport("libc", EntryPoint = "tcflush", SetLastError = true)]
		private static extern int _tcflush(int fd, int queue);
		[DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
		private static extern int _ioctl(int fd, UIntPtr request, ref int arg);
		[DllImport("libc", EntryPoint = "strerror")]
		private static extern IntPtr _strerror(int errnum);
		[DllImport("libdl.so.2", EntryPoint = "dlopen")]
		private static extern IntPtr _dlopen(string file, int mode);
		[DllImport("libdl.so.2", EntryPoint = "dlclose")]
		private static extern int _dlclose(IntPtr handle);
		[DllImport("libdl.so.2", EntryPoint = "dlsym")]
		private static extern IntPtr _dlsym(IntPtr handle, string name);

		private const int O_RDWR = 2, O_NOCTTY = 0x100, O_RDONLY = 0, O_WRONLY = 1;
		/// <summary>
		/// CFLAG is the byte offset of the control-flag word inside the termios block; the masks
		/// below are applied to that word.
		/// </summary>
		private const int CFLAG = 8, CSIZE = 0x30, CSTOPB = 0x40, CREAD = 0x80, PARENB = 0x100,
			PARODD = 0x200, CLOCAL = 0x800, CMSPAR = 0x40000000;
		private const uint TIOCMGET = 0x5415, TIOCMBIS = 0x5416, TIOCMBIC = 0x5417, FIONREAD = 0x541B,
			TIOCOUTQ = 0x5411, TIOCSBRK = 0x5427, TIOCCBRK = 0x5428;
		private const int TIOCM_DTR = 0x002, TIOCM_RTS = 0x004, TIOCM_CTS = 0x020, TIOCM_CAR = 0x040,
			TIOCM_RNG = 0x080, TIOCM_DSR = 0x100;
		// termios speed codes and the baud rates they stand for
		private static readonly uint[] speedCodes = { 9, 11, 12, 13, 14, 15, 0x1001, 0x1002 };
		/// <summary>
		/// baudRates[i] pairs with speedCodes[i]. A rate outside this list cannot be set, and a
		/// speed outside it reads back as 0.
		/// </summary>
		private static readonly uint[] baudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

		// timeouts last set for each descriptor
		private readonly System.Collections.Generic.Dictionary<IntPtr, WinSys.COMMTIMEOUTS> timeouts =
			new System.Collections.Generic.Dictionary<IntPtr, WinSys.COMMTIMEOUTS>();

		internal static bool Check()
		{
			return Environment.OSVersion.Platform == PlatformID.Unix;
		}

		private static int Fd(IntPtr h)
		{
			return h.ToInt32();
		}

		public override IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile)
		{
			bool read = (dwDesiredAccess & WinSys.FileAccess.GENERIC_READ) != 0;
			bool write = (dwDesiredAccess & WinSys.FileAccess.GENERIC_WRITE) != 0;
			// Access maps to O_RDWR when both read and write are requested, O_WRONLY for write
			// alone and O_RDONLY otherwise. Share mode, disposition, flags and template are
			// ignored. O_NOCTTY keeps a tty from becoming the controlling terminal.
			int fd = _open(lpFileName, (read && write ? O_RDWR : write ? O_WRONLY : O_RDONLY) | O_NOCTTY);
			return fd < 0 ? WinSys.InvalidHandleValue : new IntPtr(fd);
		}

		public override bool CloseHandle(IntPtr hObject)
		{
			// The stored timeouts are dropped first, so a later descriptor with the same number
			// starts with none.
			timeouts.Remove(hObject);
			return _close(Fd(hObject)) == 0;
		}

		public override bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped)
		{
			byte[] data = lpBuffer;
			// write always sends the whole array it gets, so a shorter count is honored by copying
			// that prefix into a new array. A count larger than the buffer makes Array.Copy throw.
			if (lpBuffer.Length != nNumberOfBytesToWrite)
			{
				data = new byte[nNumberOfBytesToWrite];
				Array.Copy(lpBuffer, data, data.Length);
			}
			long n = _write(Fd(hFile), data, new IntPtr(data.Length)).ToInt64();
			// A failed write reports 0 bytes and false; a partial write reports the count actually
			// written and true.
			lpNumberOfBytesWritten = n < 0 ? 0 : (uint)n;
			return n >= 0;
		}

		public override bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
		{
			WinSys.COMMTIMEOUTS to;
			// With no stored timeouts, to is all zero, total is 0 and timed is false. Each poll
			// then waits without limit until the count is filled or end of file is reached.
			bool timed = timeouts.TryGetValue(hFile, out to);
			// For example, a multiplier of 10, a constant of 100 and 5 bytes give a 150 ms
			// deadline for the whole read.
			long total = to.ReadTotalTimeoutMultiplier * (long)nNumberOfBytesToRead + to.ReadTotalTimeoutConstant;
			// MAXDWORD interval with no total timeout: return at once with what is there
			bool immediate = timed && to.ReadIntervalTimeout == uint.MaxValue && total == 0;
			// The deadline is fixed once before the loop, so time spent on earlier bytes counts
			// against the later ones.
			DateTime end = DateTime.Now.AddMilliseconds(total);
			lpNumberOfBytesRead = 0;
			byte[] one = new byte[1];
			while (lpNumberOfBytesRead < nNumberOfBytesToRead)
			{
				// A wait of -1 makes poll wait without limit. It stays -1 when timeouts exist but
				// the total is 0 and no byte has come yet.
				int wait = -1;
				if (immediate)
					wait = 0;
				else if (timed && total > 0)
					wait = System.Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds);
				// Once a byte has arrived, a nonzero interval caps the wait. For example, 40 ms
				// left of the total with a 20 ms interval gives 20 ms, and with no total the
				// interval alone applies.
				if (timed && lpNumberOfBytesRead > 0 && to.ReadIntervalTimeout != 0 && !immediate)
					wait = wait < 0 ? (int)to.ReadIntervalTimeout : System.Math.Min(wait, (int)to.ReadIntervalTimeout);
				// struct pollfd { int fd; short events; short revents; }, POLLIN = 1
				long[] pfd = { (uint)Fd(hFile) | (1L << 32) };
				int r = _poll(pfd, 1, wait);
				// A poll error fails the whole call, although bytes already placed in lpBuffer and
				// counted stay there.
				if (r < 0) return false;
				// A poll result of 0 means the wait ran out, and the read ends with true and
				// whatever bytes arrived.
				if (r == 0) break;
				// Bytes are read one at a time so that the interval timing restarts after each
				// one.
				long n = _read(Fd(hFile), one, new IntPtr(1)).ToInt64();
				if (n < 0) return false;
				// A zero-byte read means end of file and ends the read successfully with the bytes
				// so far.
				if (n == 0) break;
				lpBuffer[lpNumberOfBytesRead++] = one[0];
			}
			return true;
		}

		public override bool FlushFileBuffers(IntPtr hFile)
		{
			// tcdrain waits until queued tty output has been sent; on a descriptor that is not a
			// tty it fails, and fsync is tried instead.
			return _tcdrain(Fd(hFile)) == 0 || _fsync(Fd(hFile)) == 0;
		}

		public override IntPtr LoadLibrary(string lpLibFileName)
		{
			return _dlopen(lpLibFileName, 2);
		}

		public override IntPtr GetModuleHandle(string lpModuleName)
		{
			return _dlopen(lpModuleName, 2 | 4);	// RTLD_NOW | RTLD_NOLOAD: only if loaded
		}

		public override bool FreeLibrary(IntPtr hLibModule)
		{
			return _dlclose(hLibModule) == 0;
		}

		public override IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
		{
			return _dlsym(hModule, lpProcName);
		}

		protected override string GetCommDeviceFileName(int portNumber)
		{
			// COM1 maps to /dev/ttyS0, COM2 to /dev/ttyS1, and so on.
			return string.Format("/dev/ttyS{0}", portNumber - 1);
		}

		public override bool GetCommState(IntPtr hFile, ref WinSys.DCB lpDCB)
		{
			byte[] t = new byte[60];
			if (_tcgetattr(Fd(hFile), t) != 0) return false;
			int c = BitConverter.ToInt32(t, CFLAG);
			int i = Array.IndexOf(speedCodes, _cfgetospeed(t));
			lpDCB.BaudRate = i < 0 ? 0 : baudRates[i];
			// The size field takes two bits, 4 and 5: a value of 3 gives 8 data bits and 0 gives
			// 5.
			lpDCB.ByteSize = (byte)(5 + ((c & CSIZE) >> 4));
			// When CMSPAR is set, parity is a fixed bit, mark if PARODD is set and space if not.
			// Otherwise PARODD chooses odd over even.
			lpDCB.Parity = (c & PARENB) == 0 ? WinSys.Parity.NOPARITY
				: (c & CMSPAR) != 0 ? ((c & PARODD) != 0 ? WinSys.Parity.MARKPARITY : WinSys.Parity.SPACEPARITY)
				: (c & PARODD) != 0 ? WinSys.Parity.ODDPARITY : WinSys.Parity.EVENPARITY;
			lpDCB.StopBits = (c & CSTOPB) != 0 ? WinSys.StopBit.TWOSTOPBITS : WinSys.StopBit.ONESTOPBIT;
			return true;
		}

		public override bool SetCommState(IntPtr hFile, WinSys.DCB lpDCB)
		{
			byte[] t = new byte[60];
			if (_tcgetattr(Fd(hFile), t) != 0) return false;
			// cfmakeraw turns off line editing, echo and character translation before the speed
			// and framing are set.
			_cfmakeraw(t);
			int i = Array.IndexOf(baudRates, lpDCB.BaudRate);
			// An unlisted baud rate fails before anything is written to the port.
			if (i < 0 || _cfsetspeed(t, speedCodes[i]) != 0) return false;
			// The size, stop-bit and parity bits are cleared so that only the DCB's values remain;
			// for example, ByteSize 8 puts 3 into the size field.
			int c = BitConverter.ToInt32(t, CFLAG) & ~(CSIZE | CSTOPB | PARENB | PARODD | CMSPAR);
			c |= ((lpDCB.ByteSize - 5) << 4) & CSIZE;
			// CREAD enables the receiver, and CLOCAL makes the port ignore the modem control
			// lines.
			c |= CREAD | CLOCAL;
			switch ((WinSys.Parity)lpDCB.Parity)
			{
				case WinSys.Parity.ODDPARITY: c |= PARENB | PARODD; break;
				case WinSys.Parity.EVENPARITY: c |= PARENB; break;
				case WinSys.Parity.MARKPARITY: c |= PARENB | PARODD | CMSPAR; break;
				case WinSys.Parity.SPACEPARITY: c |= PARENB | CMSPAR; break;
			}
			// Any value other than ONESTOPBIT selects two stop bits.
			if ((WinSys.StopBit)lpDCB.StopBits != WinSys.StopBit.ONESTOPBIT) c |= CSTOPB;
			BitConverter.GetBytes(c).CopyTo(t, CFLAG);
			// Action 0 applies the settings at once.
			return _tcsetattr(Fd(hFile), 0, t) == 0;
		}

		public override bool SetCommMask(IntPtr hFile, uint dwEvtMask)
		{
			return true;	// no comm events are waited for
		}

		public override bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue)
		{
			return true;	// the tty driver sizes its own queues
		}

		public override bool SetCommTimeouts(IntPtr hFile, WinSys.COMMTIMEOUTS lpCommTimeouts)
		{
			timeouts[hFile] = lpCommTimeouts;
			return true;
		}

		public override bool GetCommTimeouts(IntPtr hFile, out WinSys.COMMTIMEOUTS lpCommTimeouts)
		{
			// For a handle whose timeouts were never set, this returns false with all-zero
			// timeouts.
			return timeouts.TryGetValue(hFile, out lpCommTimeouts);
		}

		public override bool ClearCommError(IntPtr hFile, out uint lpErrors, out WinSys.COMSTAT lpStat)
		{
			lpErrors = 0;
			lpStat = new WinSys.COMSTAT();
			int inQue = 0, outQue = 0;
			// FIONREAD gives the bytes waiting to be read and TIOCOUTQ the bytes not yet sent.
			// Only a FIONREAD failure counts as an error, and lpErrors always reports none.
			if (_ioctl(Fd(hFile), new UIntPtr(FIONREAD), ref inQue) != 0) return false;
			_ioctl(Fd(hFile), new UIntPtr(TIOCOUTQ), ref outQue);
			lpStat.cbInQue = (uint)inQue;
			lpStat.cbOutQue = (uint)outQue;
			return true;
		}

		public override bool PurgeComm(IntPtr hFile, uint dwFlags)
		{
			bool rx = (dwFlags & (WinSys.Purge.PURGE_RXCLEAR | WinSys.Purge.PURGE_RXABORT)) != 0;
			bool tx = (dwFlags & (WinSys.Purge.PURGE_TXCLEAR | WinSys.Purge.PURGE_TXABORT)) != 0;
			if (!rx && !tx) return true;
			// tcflush queue 0 drops received input, 1 drops unsent output and 2 drops both; the
			// abort and clear flags are treated alike.
			return _tcflush(Fd(hFile), rx && tx ? 2 : rx ? 0 : 1) == 0;
		}

		public override bool EscapeCommFunction(IntPtr hFile, uint dwFunc)
		{
			int bits;
			switch ((WinSys.EscapeComm)dwFunc)
			{
				// TIOCMBIS sets and TIOCMBIC clears the given modem-line bits; any other function
				// code returns false.
				case WinSys.EscapeComm.SETDTR: bits = TIOCM_DTR; return _ioctl(Fd(hFile), new UIntPtr(TIOCMBIS), ref bits) == 0;
				case WinSys.EscapeComm.CLRDTR: bits = TIOCM_DTR; return _ioctl(Fd(hFile), new UIntPtr(TIOCMBIC), ref bits) == 0;
				case WinSys.EscapeComm.SETRTS: bits = TIOCM_RTS; return _ioctl(Fd(hFile), new UIntPtr(TIOCMBIS), ref bits) == 0;
				case WinSys.EscapeComm.CLRRTS: bits = TIOCM_RTS; return _ioctl(Fd(hFile), new UIntPtr(TIOCMBIC), ref bits) == 0;
				default: return false;
			}
		}

		public override bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat)
		{
			int bits = 0;
			lpModemStat = 0;
			if (_ioctl(Fd(hFile), new UIntPtr(TIOCMGET), ref bits) != 0) return false;
			// Only CTS, DSR, ring and carrier are reported, with carrier mapped to MS_RLSD_ON.
			if ((bits & TIOCM_CTS) != 0) lpModemStat |= WinSys.ModemStatus.MS_CTS_ON;
			if ((bits & TIOCM_DSR) != 0) lpModemStat |= WinSys.ModemStatus.MS_DSR_ON;
			if ((bits & TIOCM_RNG) != 0) lpModemStat |= WinSys.ModemStatus.MS_RING_ON;
			if ((bits & TIOCM_CAR) != 0) lpModemStat |= WinSys.ModemStatus.MS_RLSD_ON;
			return true;
		}

		public override bool SetCommBreak(IntPtr hFile)
		{
			int unused = 0;
			return _ioctl(Fd(hFile), new UIntPtr(TIOCSBRK), ref unused) == 0;
		}

		public override bool ClearCommBreak(IntPtr hFile)
		{
			int unused = 0;
			return _ioctl(Fd(hFile), new UIntPtr(TIOCCBRK), ref unused) == 0;
		}

		public override IntPtr HeapCreate(uint flOptions, uint dwInitialSize, uint dwMaximumSize)
		{
			// Every call returns the same handle value, and HeapAlloc and HeapFree never look at
			// it.
			return new IntPtr(1);	// one heap: the blocks come from the global memory
		}

		public override bool HeapDestroy(IntPtr hHeap)
		{
			return true;
		}

		public override IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes)
		{
			IntPtr b = Marshal.AllocHGlobal((int)dwBytes);
			// The block is zeroed by copying a new zero array into it; dwFlags is not consulted.
			Marshal.Copy(new byte[dwBytes], 0, b, (int)dwBytes);
			return b;
		}

		public override bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem)
		{
			// lpMem has to come from HeapAlloc here, because it is released as global memory.
			Marshal.FreeHGlobal(lpMem);
			return true;
		}

		public override int ExtEscape(IntPtr hdc, int nEscape, byte[] lpszInData, byte[] lpszOutData)
		{
			return 0;	// no printer escapes on Unix
		}

		public override bool GetVersionEx(out WinSys.OsVersionInfo lpVersionInfo)
		{
			Version v = Environment.OSVersion.Version;
			lpVersionInfo = new WinSys.OsVersionInfo();
			lpVersionInfo.dwMajorVersion = v.Major;
			lpVersionInfo.dwMinorVersion = v.Minor;
			lpVersionInfo.dwBuildNumber = v.Build;
			lpVersionInfo.dwPlatformId = (int)Environment.OSVersion.Platform;
			lpVersionInfo.szCSDVersion = "";
			return true;
		}

		public override int FormatMessageSimple(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out string lpBuffer)
		{
			// The message id is taken as an errno value. strerror's text is copied into a managed
			// string and its length returned, or 0 when the pointer is null.
			lpBuffer = Marshal.PtrToStringAnsi(_strerror(dwMessageId));
			return lpBuffer == null ? 0 : lpBuffer.Length;
		}

		public override bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, WinSys.LogonType dwLogonType, WinSys.LogonProvider dwLogonProvider, ref IntPtr phToken)
		{
			return false;	// no Windows logon on Unix
		}

		public override bool DuplicateToken(IntPtr ExistingTokenHandle, WinSys.SecurityImpersonationLevel SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle)
		{
			return false;
		}
	}
}
