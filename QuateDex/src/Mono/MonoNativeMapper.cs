/*
 * The POSIX syslog calls, reached from Mono through libc. openlog keeps the ident pointer it is
 * given, so the ident is copied to native memory that lives until the next openlog.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Mono
{
	/// <summary>
	/// Wraps libc's openlog and syslog behind one shared instance and converts the option, facility
	/// and level enums to the ints the C calls take. openlog copies the ident into unmanaged ANSI
	/// memory and passes that pointer to the native call. It frees the previous call's copy only
	/// afterwards, so the pointer libc holds stays valid, and the lock serializes these swaps.
	/// syslog passes the message as the argument of a fixed "%s" format, so percent signs in it are
	/// printed and never read as directives.
	/// </summary>
	public class MonoNativeMapper
	{
		[Flags]
		public enum SyslogOptions : int
		{
			PID = 0x01,
			CONS = 0x02,
			ODELAY = 0x04,
			NDELAY = 0x08,
			NOWAIT = 0x10,
			PERROR = 0x20,
		}

		/// <summary>
		/// Each facility code is shifted left three bits, which leaves the low three bits free for
		/// a level value.
		/// </summary>
		public enum SyslogFacility : int
		{
			LOG_KERN = 0 << 3,
			LOG_USER = 1 << 3,
			LOG_MAIL = 2 << 3,
			LOG_DAEMON = 3 << 3,
			LOG_AUTH = 4 << 3,
			LOG_SYSLOG = 5 << 3,
			LOG_LPR = 6 << 3,
			LOG_NEWS = 7 << 3,
			LOG_UUCP = 8 << 3,
			LOG_CRON = 9 << 3,
			LOG_AUTHPRIV = 10 << 3,
			LOG_FTP = 11 << 3,
			LOG_LOCAL0 = 16 << 3,
			LOG_LOCAL1 = 17 << 3,
			LOG_LOCAL2 = 18 << 3,
			LOG_LOCAL3 = 19 << 3,
			LOG_LOCAL4 = 20 << 3,
			LOG_LOCAL5 = 21 << 3,
			LOG_LOCAL6 = 22 << 3,
			LOG_LOCAL7 = 23 << 3,
		}

		public enum SyslogLevel : int
		{
			LOG_EMERG = 0,
			LOG_ALERT = 1,
			LOG_CRIT = 2,
			LOG_ERR = 3,
			LOG_WARNING = 4,
			LOG_NOTICE = 5,
			LOG_INFO = 6,
			LOG_DEBUG = 7,
		}

		[DllImport("libc", EntryPoint = "openlog")]
		private static extern void _openlog(IntPtr ident, int option, int facility);

		[DllImport("libc", EntryPoint = "syslog")]
		private static extern void _syslog(int priority, string format, string message);

		private static readonly MonoNativeMapper instance = new MonoNativeMapper();
		private IntPtr ident = IntPtr.Zero;

		public static MonoNativeMapper Instance
		{
			get { return instance; }
		}

		public int openlog(string ident, SyslogOptions options, SyslogFacility facility)
		{
			lock (this) {
				IntPtr old = this.ident;
				this.ident = Marshal.StringToHGlobalAnsi(ident);
				_openlog(this.ident, (int)options, (int)facility);
				if (old != IntPtr.Zero) Marshal.FreeHGlobal(old);
			}
			// Always returns 0, since the native openlog reports no status.
			return 0;
		}

		public void syslog(SyslogLevel level, string message)
		{
			_syslog((int)level, "%s", message);
		}
	}
}
