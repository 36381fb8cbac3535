/*
 * Converts between .NET strings and null-terminated UTF-8 native strings, allocating the native
 * copy through NativeString.AllocStatic and mapping a null string to a zero pointer and back.
 */
namespace QuateDex.Native.Marshaling {
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	/// <summary>
	/// support for marshalling (UTF-8) strings
	/// </summary>
	public class LinuxNativeString : NativeString {
		public LinuxNativeString(string str)
			: base(str) {
		}

		protected override Encoding GetEncoder() {
			return UsedEncoding;
		}

		private static Encoding UsedEncoding {
			get {
				return Encoding.UTF8;
			}
		}

		public static string ToNetString(IntPtr ptr) {
			if (ptr.Equals(IntPtr.Zero)) {
				return null;
			}

			int length = 0;
			// Counts bytes up to the terminating zero: for "Zü", the bytes 5A C3 BC 00 give length
			// 3, which decodes to two chars.
			while (Marshal.ReadByte(ptr, length) != 0) {
				length++;
			}
			byte[] data = new byte[length];
			Marshal.Copy(ptr, data, 0, length);
			return new string(UsedEncoding.GetChars(data, 0, length));
		}

		public static IntPtr ToNativeString(string str) {
			if (str == null) {
				return IntPtr.Zero;
			}

			byte[] data = UsedEncoding.GetBytes(str);
			return NativeString.AllocStatic(data);
		}
	}
}
