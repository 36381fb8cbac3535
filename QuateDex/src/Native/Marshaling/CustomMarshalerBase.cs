/*
 * Shared helpers for native marshalers that size pointers to the running process. AllocNative
 * takes a block from Heap.GlobalHeap, writes an 8-byte header holding the data type and record
 * count, and returns the address just past that header. NativeDataType, NativeArrayLength and
 * FreeNative step back from that address, so they accept only pointers AllocNative returned, while
 * pointer reads and writes use 8 or 4 bytes to match IntPtr.Size.
 */
namespace QuateDex.Native.Marshaling {
	using System;
	using System.Runtime.InteropServices;
	using Util;

	/// <summary>
	/// basic functionality for custom ICustomMarshalers without regard on the CPU size
	/// helps future proofing code e.g. for PC/SC 3.0 on 64bit systems
	/// buffer structure for reader array:
	///   int type: SIMPLE | ARRAY
	///   int count
	///   BYTE [] buffer
	/// </summary>
	internal abstract class CustomMarshalerBase {
		internal enum DataType {
			SIMPLE = 0, ARRAY = 1
		}
		internal enum SystemTypeEnum {
			Unavailable = 0,
			Windows,
			WindowsCompactFramework,
			Unix,
			Apple,
			Unknown
		}

		private static Heap.HeapInterface heap = Heap.GlobalHeap;

		private static SystemTypeEnum systemType = SystemTypeEnum.Unavailable;

		public static SystemTypeEnum SystemType {
			get {
				// The platform is detected on first access and then cached; WinCE is reported as
				// Windows.
				if (systemType == SystemTypeEnum.Unavailable) {
					systemType = DetectSystemType();
				}
				return systemType;
			}
		}

		private static SystemTypeEnum DetectSystemType() {
			OperatingSystem os = Environment.OSVersion;
			PlatformID pid = os.Platform;
			switch (pid) {
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
					return SystemTypeEnum.Windows;
				case PlatformID.Unix:
					return SystemTypeEnum.Unix;
				case PlatformID.MacOSX:
					return SystemTypeEnum.Apple;
				default:
					return SystemTypeEnum.Unknown;
			}
		}

		internal static IntPtr RelativePtr(IntPtr basePtr, int offset) {
			// 64-bit addresses are added as Int64 because IntPtr.ToInt32 throws on values that do
			// not fit in 32 bits.
			if (PointerSize > 4) {
				return new IntPtr(basePtr.ToInt64() + offset);
			}
			return new IntPtr(basePtr.ToInt32() + offset);
		}

		internal static IntPtr AllocNative(int size, int count, DataType type) {
			// For two 80-byte records this requests 2*80+8=168 bytes and returns the base plus 8,
			// so the records start right after the type and count.
			IntPtr ptr = heap.Alloc((uint)(size * count + 8)); /* DataType type: int, count: int */
			Marshal.WriteInt32(ptr, (int)type);
			Marshal.WriteInt32(ptr, 4, count);
			return RelativePtr(ptr, 8);
		}

		internal static void FreeNative(IntPtr ptr) {
			IntPtr block = RelativePtr(ptr, -8);
			heap.Free(block);
		}

		internal static int NativeArrayLength(IntPtr ptr) {
			// length is at -4
			IntPtr block = RelativePtr(ptr, -4);
			return Marshal.ReadInt32(block);
		}

		internal static DataType NativeDataType(IntPtr ptr) {
			// type is at -8
			IntPtr block = RelativePtr(ptr, -8);
			return (DataType)Marshal.ReadInt32(block);
		}

		internal static int PointerSize {
			get {
				return IntPtr.Size;
			}
		}

		internal static Boolean Is64Bit {
			get {
				return PointerSize > 4;
			}
		}

		internal static IntPtr ReadNativePointer(IntPtr block, int offset) {
			if (Is64Bit) {
				return new IntPtr(Marshal.ReadInt64(block, offset));
			}
			else {
				return new IntPtr(Marshal.ReadInt32(block, offset));
			}
		}

		internal static void WriteNativePointer(IntPtr block, int offset, IntPtr ptr) {
			if (Is64Bit) {
				Marshal.WriteInt64(block, offset, ptr.ToInt64());
			}
			else {
				Marshal.WriteInt32(block, offset, ptr.ToInt32());
			}
		}
	}
}
