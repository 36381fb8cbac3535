/*
 * Converts between .NET strings and null-terminated UTF-16 little-endian native strings, allocated
 * through NativeString.AllocStatic, with null mapping to a zero pointer and back.
 */
namespace QuateDex.Native.Marshaling {
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	/// <summary>
	/// support for marshalling (unicode) strings
	/// </summary>
	public class UnicodeNativeString : NativeString {
		public UnicodeNativeString(string str)
			: base(str) {
		}

		protected override Encoding GetEncoder() {
			return Encoding.Unicode;
		}

		public static string ToNetString(IntPtr ptr) {
			if (ptr.Equals(IntPtr.Zero)) {
				return null;
			}

			int size = 0;
			// Scans two bytes at a time up to the zero char: "AB", stored as 41 00 42 00 00 00,
			// gives a size of 4 bytes and two chars.
			while (Marshal.ReadInt16(ptr, size) != 0) {
				size += sizeof(char);
			}
			byte[] bytes = new byte[size];
			Marshal.Copy(ptr, bytes, 0, size);
			Encoding unicode = Encoding.Unicode;
			return new string(unicode.GetChars(bytes, 0, size));
		}

		public static IntPtr ToNativeString(string str) {
			if (str == null) {
				return IntPtr.Zero;
			}

			byte[] bytes = Encoding.Unicode.GetBytes(str);
			return NativeString.AllocStatic(bytes);
		}
	}
}
