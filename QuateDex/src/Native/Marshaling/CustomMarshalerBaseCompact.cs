/*
 * A 32-bit variant of the CustomMarshalerBase helpers. It uses the same 8-byte type-and-count header in
 * front of each block taken from Heap.GlobalHeap. Pointer size is fixed at 4, and every pointer is
 * read, written and offset as Int32 whatever the running process.
 */
namespace QuateDex.Native.Marshaling {
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// basic functionality for custom ICustomMarshalers on 32bit systems
	/// buffer structure for reader array:
	///   int type: SIMPLE | ARRAY
	///   int count
	///   BYTE [] buffer
	/// </summary>
	internal abstract class CustomMarshalerBaseCompact {
		internal enum DataType {
			SIMPLE = 0, ARRAY = 1
		}
		private static Heap.HeapInterface heap = Heap.GlobalHeap;
		internal static IntPtr RelativePtr(IntPtr basePtr, int offset) {
			return new IntPtr(basePtr.ToInt32() + offset);
		}

		internal static IntPtr AllocNative(int size, int count, DataType type) {
			IntPtr ptr = heap.Alloc((uint)(size * count + 8)); /* DataType type: int, count */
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
				return 4;
			}
		}

		internal static IntPtr ReadNativePointer(IntPtr block, int offset) {
			return new IntPtr(Marshal.ReadInt32(block, offset));
		}

		internal static void WriteNativePointer(IntPtr block, int offset, IntPtr ptr) {
			// IntPtr.ToInt32, used here and in RelativePtr, throws OverflowException in a 64-bit
			// process for addresses beyond 32 bits.
			Marshal.WriteInt32(block, offset, ptr.ToInt32());
		}
	}
}
