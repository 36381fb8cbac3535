/*
 * Converts between .NET strings and unmanaged UTF-16 memory, mapping a null string and a zero
 * pointer to each other.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace QuateDex.Native.Marshaling
{
	/// <summary>
	/// UnicodeEncode.
	/// </summary>
	public class UnicodeNativeString: NativeString {
		public UnicodeNativeString(System.String str): base(str) {}

		protected override Encoding GetEncoder() {
				return Encoding.Unicode;
		}

		public static System.String ToNetString(IntPtr ptr) {
			if (ptr.Equals(IntPtr.Zero)) return null;

			int length = 0;
			// Scans 2-byte units up to the first zero unit. For "AB", the bytes 41 00 42 00 00 00
			// give length 4, excluding the terminator.
			while(Marshal.ReadInt16(ptr, length) != 0)
				length += 2;
			byte[] data = new byte[length];
			Marshal.Copy(ptr, data, 0, length);
			Encoding e = Encoding.Unicode;
			return new String(e.GetChars(data, 0, length));
		}

		public static IntPtr ToNativeString(System.String str) {
			if (str == null) return IntPtr.Zero;
			byte[] data = Encoding.Unicode.GetBytes(str);
			return AllocStatic(data);
		}
	}
}
