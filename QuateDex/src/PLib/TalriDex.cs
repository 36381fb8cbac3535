/*
 * Declares native library entry points and thin managed wrappers that hold pointers to native
 * card-reader objects. The exception classes carry a native exception pointer, the reader class
 * carries a native reader pointer, and the manager class is handed out as one lazily created
 * instance guarded by a lock. CommsException swaps the base message for native status-word text
 * once its status flag is set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using QuateDex.PLib;

internal class Module1
{
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void FreeException(PBaseException* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* GetSW1SW2Text(ushort p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetLibVersion();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern PProcessorCardReaderManager* GetManager();

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);
}

namespace QuateDex.PLib
{
	public class BaseException : Exception
	{
		/// <summary>
		/// Native exception pointer, or null when the parameterless constructor was used.
		/// </summary>
		internal unsafe PBaseException* m_pX;

		public unsafe BaseException(PBaseException* pX)
		{
			m_pX = pX;
		}

		public unsafe BaseException()
		{
			m_pX = null;
		}
	}

	public class CommsException : BaseException
	{
		/// <summary>
		/// Status word handed to GetSW1SW2Text and cut to 16 bits there; it is read only while
		/// m_fSWSet is true.
		/// </summary>
		private int m_SW1SW2;

		private bool m_fSWSet;

		private CommsException()
		{
		}

		public unsafe CommsException(PBaseException* pX)
			: base(pX)
		{
			m_fSWSet = false;
		}

		public override unsafe string Message
		{
			get
			{
				// While the flag is clear, the standard Exception message is returned.
				if (m_fSWSet)
				{
					return new string(Module1.GetSW1SW2Text((ushort)m_SW1SW2));
				}
				return base.Message;
			}
		}
	}

	public class ProcessorCardReader
	{
		/// <summary>
		/// Native reader pointer, null after construction; the internal constructor limits creation
		/// to this assembly.
		/// </summary>
		internal unsafe PProcessorCardReader* m_pRdr;

		internal unsafe ProcessorCardReader()
		{
			m_pRdr = null;
		}
	}

	public partial class ProcessorCardReaderManager
	{
		internal unsafe PProcessorCardReaderManager* m_pMng;

		internal unsafe PBase* m_pPBase;

		internal static ProcessorCardReaderManager s_Instance = null;

		/// <summary>
		/// Shared by every Instance call, so concurrent first calls create at most one manager.
		/// </summary>
		internal static object s_lockObject = new object();

		public static ProcessorCardReaderManager Instance
		{
			get
			{
				// Enter sits before the try, so a failed Enter never reaches the Exit in the
				// catch.
				Monitor.Enter(s_lockObject);
				try
				{
					if (null == s_Instance)
					{
						s_Instance = new ProcessorCardReaderManager();
					}
				}
				catch (Exception)
				{
					Monitor.Exit(s_lockObject);
					throw;
				}
				// Exit is outside the try for the normal path; an exception from construction releases
				// the lock and propagates to the caller, and a later call will retry.
				Monitor.Exit(s_lockObject);
				return s_Instance;
			}
		}
	}
}
