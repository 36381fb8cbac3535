/*
 * Copies .NET strings into native memory as zero-terminated ANSI bytes and reads them back. Each
 * NativeString owns one block from Heap.GlobalHeap, allocated in its constructor and freed by its
 * finalizer; ToNativeString and FreeNativeString let callers manage a block themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuateDex.Native.Marshaling
{
	/// <summary>
	/// Summary description for MarshalingString.
	/// </summary>
	public abstract class NativeString
	{
		protected abstract Encoding GetEncoder();
		private IntPtr  ptr = IntPtr.Zero;

		/// <summary>
		/// A null string leaves Ptr as IntPtr.Zero and allocates nothing, so FreeStatic later skips
		/// the heap.
		/// </summary>
		protected NativeString(string str)
		{
			if (str == null)
			{
				ptr = IntPtr.Zero;
				return;
			}

			byte[] strData = GetEncoder().GetBytes(str);
			Alloc(strData);
		}

		protected static IntPtr AllocStatic(byte[] data)
		{
			IntPtr  ptr;
			// +2 for '\0\0' at end of the string
			ptr = Heap.GlobalHeap.Alloc((uint)data.Length + 2);
			Marshal.Copy(data, 0, ptr, data.Length);
			return ptr;
		}

		protected static void FreeStatic(IntPtr ptr)
		{
			if (!ptr.Equals(IntPtr.Zero))
			{
				Heap.GlobalHeap.Free (ptr);
			}
		}

		public static void FreeNativeString(IntPtr ptr)
		{
			FreeStatic(ptr);
		}

		protected void Alloc(byte[] data)
		{
			ptr = AllocStatic(data);
		}

		protected void Free()
		{
			FreeStatic(ptr);
			ptr = IntPtr.Zero;
		}

		public IntPtr Ptr
		{
			get {
				return ptr;
			}
		}

		~NativeString()
		{
			Free();
		}
	}

	/// <summary>
	/// Summary description for MarshalingString.
	/// </summary>
	public class AnsiNativeString : NativeString
	{
		public AnsiNativeString(string str)
			: base(str)
		{
		}

		protected override Encoding GetEncoder()
		{
			return UsedEncoding;
		}

		static Encoding UsedEncoding
		{
			get
			{
				return Encoding.Default;
			}
		}

		/// <summary>
		/// Counts bytes up to the first zero to find the length, then decodes them with
		/// Encoding.Default; bytes 41 42 00 give a length of 2.
		/// </summary>
		public static string ToNetString(IntPtr ptr)
		{
			if(ptr.Equals(IntPtr.Zero)) {
				return null;
			}

			int length = 0;
			while (Marshal.ReadByte(ptr, length) != 0)
			{
				length++;
			}
			byte [] strData = new byte[length];

			Marshal.Copy(ptr, strData, 0, length);

			Encoding encoder = Encoding.Default;
			return new string(encoder.GetChars (strData, 0, length));
		}

		public static IntPtr ToNativeString(string str)
		{
			if (str == null)
			{
				return IntPtr.Zero;
			}
			byte[] strData = UsedEncoding.GetBytes(str);
			return AllocStatic(strData);
		}
	}
}
