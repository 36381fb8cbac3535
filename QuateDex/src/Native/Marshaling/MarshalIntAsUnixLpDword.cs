/*
 * Marshals an Int32 into a native integer as wide as a pointer. The integer takes 8 bytes when
 * IntPtr.Size is above 4 and 4 bytes otherwise; it is allocated from Heap.GlobalHeap and freed by
 * CleanUpNativeData. Reading it back narrows the value to Int32, and each GetInstance call returns
 * a new instance.
 */
#region Usings

using System;
using System.Runtime.InteropServices;

using QuateDex;

#endregion Usings

namespace QuateDex.Native.Marshaling
{
	public class MarshalIntAsUnixLpDword : ICustomMarshaler
	{
		[StructLayout(LayoutKind.Explicit)]
		private struct Int64Union
		{
			[FieldOffset(0)] public Int64 Int64;
			[FieldOffset(0)] public UInt64 UInt64;
		};
		
		public static ICustomMarshaler GetInstance(string cookie)
		{
			return new MarshalIntAsUnixLpDword();			
		}

		public void CleanUpManagedData(object ManagedObj)
		{
		}

		public void CleanUpNativeData(IntPtr pNativeData)
		{
			Heap.GlobalHeap.Free(pNativeData);
		}

		public int GetNativeDataSize()
		{
			if (IntPtr.Size <= 4)
			{
				return 4;
			}

			return 8;
		}

		public IntPtr MarshalManagedToNative(object ManagedObj)
		{
			IntPtr result;

			if (IntPtr.Size > 4)
			{
				result = Heap.GlobalHeap.Alloc((uint)8);
				// The widening cast sign-extends, so -1 is stored as eight 0xFF bytes.
				Marshal.WriteInt64(result, (Int64)((Int32)ManagedObj));
			}
			else
			{
				result = Heap.GlobalHeap.Alloc((uint)4);
				Marshal.WriteInt32(result, (Int32)ManagedObj);
			}

			return result;
		}

		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			if  (IntPtr.Size > 4)
			{
				Int64 native = Marshal.ReadInt64(pNativeData);
				// In an unchecked context this keeps the low 32 bits, so a stored 0x100000005
				// comes back as 5.
				Int32 managed = (Int32)native;

				return managed;
			}

			return Marshal.ReadInt32(pNativeData);
		}
	}
}
