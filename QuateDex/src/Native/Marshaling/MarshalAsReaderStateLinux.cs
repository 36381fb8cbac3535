/*
 * Converts reader status records between managed SCard.SCARD_READERSTATE values or arrays and
 * their native layout, as the ICustomMarshaler the runtime obtains through GetInstance.
 * Managed-to-native allocates a CustomMarshalerBase block with a type-and-count header, writes record i at i
 * times readerStateSize and gives each reader name its own UTF-8 string. Native-to-managed reads
 * the header to size the result and copies the fields back. CleanUpNativeData frees the names
 * first and then the block.
 */
namespace QuateDex.Native.Marshaling {
	using System;
	using System.Runtime.InteropServices;

	internal class MarshalAsReaderStateLinux : CustomMarshalerBase, ZCCustomMarshaler, ICustomMarshaler {

		private static MarshalAsReaderStateLinux ms = new MarshalAsReaderStateLinux();

		private static int DwordSize {
			get {
				return PointerSize;
			}
		}

		private const int MAX_ATR_SIZE = 33;

		/// <summary>
		/// A record holds two pointers, three number fields and the 33-byte ATR, rounded up to a
		/// multiple of DwordSize: on 64-bit, 16+24+33=73, the adjustment is (8-1)%8=7 and the size
		/// is 80; on 32-bit, 8+12+33=53, the adjustment is 3 and the size is 56.
		/// </summary>
		private static int readerStateSizeUnaligned = (int)(2 * PointerSize + 3 * DwordSize + MAX_ATR_SIZE);
		private static int readerStateSizeAlignAdjust = (DwordSize - readerStateSizeUnaligned % DwordSize) % DwordSize;
		private static int readerStateSize = readerStateSizeUnaligned + readerStateSizeAlignAdjust;

		/// <summary>
		/// Offsets follow field order; on 64-bit they are reader 0, user data 8, current state 16,
		/// event state 24, ATR length 32 and ATR bytes 40 to 72, followed by padding.
		/// </summary>
		private static int offsetReader = 0;
		private static int offsetUserData = offsetReader + PointerSize;
		private static int offsetCurrentState = offsetUserData + PointerSize;
		private static int offsetEventState = offsetCurrentState + DwordSize;
		private static int offsetCbAtr = offsetEventState + DwordSize;
		private static int offsetRgbAtr = offsetCbAtr + DwordSize;

		private static int lengthRgbAtr = MAX_ATR_SIZE;

		/// <summary>
		/// Returns a copy of the records' raw native bytes, without the header, as laid out by
		/// MarshalManagedToNative.
		/// </summary>
		internal byte[] MarshalAndDump(SCard.SCARD_READERSTATE[] source) {
			IntPtr ptr = MarshalManagedToNative(source);
			byte[] ret = new byte[source.Length * readerStateSize];
			Marshal.Copy(ptr, ret, 0, ret.Length);
			FreeNativeReaderState(ptr);
			return ret;
		}

		private static IntPtr AllocNativeReaderStates(int count, DataType type) {
			return AllocNative(readerStateSize, count, type);
		}

		#region Marshal to/from Native

		private void MarshalReaderStateToNative(IntPtr nativeBase, int offset, SCard.SCARD_READERSTATE source) {
			// Each 32-bit value fills only the first four bytes of its DwordSize-wide slot.
			Marshal.WriteInt32(nativeBase, offset + offsetCurrentState, source.dwCurrentState);
			Marshal.WriteInt32(nativeBase, offset + offsetEventState, source.dwEventState);
			Marshal.WriteInt32(nativeBase, offset + offsetCbAtr, source.cbAtr);
			WriteNativePointer(nativeBase, offset + offsetUserData, source.pvUserData);
			// in case of using Marshal.StringToBSTR(source.szReader) we must use Marshal.PtrToStringBSTR
			IntPtr ip = LinuxNativeString.ToNativeString(source.szReader);
			WriteNativePointer(nativeBase, offset + offsetReader, ip);

			// A null ATR leaves the ATR area as allocated; a longer array is cut to the 33 bytes
			// the slot holds, so a 40-byte ATR copies only its first 33.
			if (source.rgbAtr != null) {
				int lb = source.rgbAtr.Length;
				if (lb > lengthRgbAtr) {
					lb = lengthRgbAtr;
				}

				IntPtr ptr = RelativePtr(nativeBase, offset + offsetRgbAtr);
				Marshal.Copy(source.rgbAtr, 0, ptr, lb);
			}
		}

		private void MarshalNativeToReaderState(ref SCard.SCARD_READERSTATE target, IntPtr nativeBase, int offset) {
			IntPtr ip = ReadNativePointer(nativeBase, offset + offsetReader);
			target.pvUserData = ReadNativePointer(nativeBase, offset + offsetUserData);
			target.szReader = LinuxNativeString.ToNetString(ip);
			target.dwEventState = Marshal.ReadInt32(nativeBase, offset + offsetEventState);
			target.dwCurrentState = Marshal.ReadInt32(nativeBase, offset + offsetCurrentState);
			target.cbAtr = Marshal.ReadInt32(nativeBase, offset + offsetCbAtr);
			// The array is sized from the stored length, so a zero length gives an empty array,
			// not null.
			target.rgbAtr = new byte[target.cbAtr];
			if (target.cbAtr > 0) {
				IntPtr rgbPtr = RelativePtr(nativeBase, offset + offsetRgbAtr);
				Marshal.Copy(rgbPtr, target.rgbAtr, 0, target.cbAtr);
			}
		}

		private void FreeNativeReaderState(IntPtr state) {
			if (state.Equals(IntPtr.Zero)) {
				return;
			}

			// The count comes from the block header, so only pointers returned by
			// MarshalManagedToNative belong here; each record's reader string is released before
			// the block.
			int size = NativeArrayLength(state);

			for (int i = 0; i < size; i++) {
				int offset = i * readerStateSize;

				IntPtr rp = ReadNativePointer(state, offset + offsetReader);
				NativeString.FreeNativeString(rp);
			}
			FreeNative(state);
		}
		#endregion

		#region ICustomMarshaler Members
		private MarshalAsReaderStateLinux() {
		}

		/// <summary>
		/// The runtime calls this static factory for custom marshalers; the cookie is ignored and
		/// every caller shares one instance.
		/// </summary>
		public static ICustomMarshaler GetInstance(string cookie) {
			return ms;
		}

		public static MarshalAsReaderStateLinux GetZCInstance(string cookie) {
			return ms;
		}

		public void CleanUpManagedData(Object ManagedObj) {
		}

		public void CleanUpNativeData(IntPtr pNativeData) {
			FreeNativeReaderState(pNativeData);
		}

		public int GetNativeDataSize() {
			return readerStateSize;
		}

		/// <summary>
		/// A null object yields a zero pointer. An array is tagged ARRAY and a single record
		/// SIMPLE, which later decides what MarshalNativeToManaged builds. Any other type throws
		/// ArgumentException.
		/// </summary>
		public IntPtr MarshalManagedToNative(Object ManagedObj) {
			if (ManagedObj == null)
				return IntPtr.Zero;

			if (typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj)) {
				SCard.SCARD_READERSTATE[] states = (SCard.SCARD_READERSTATE[])ManagedObj;
				IntPtr nativeArray = AllocNativeReaderStates(states.Length, DataType.ARRAY);
				for (int i = 0; i < states.Length; i++) {
					int offset = i * readerStateSize;
					MarshalReaderStateToNative(nativeArray, offset, states[i]);
				}
				return nativeArray;
			}

			if (typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj)) {
				SCard.SCARD_READERSTATE state = (SCard.SCARD_READERSTATE)ManagedObj;
				IntPtr nativeState = AllocNativeReaderStates(1, DataType.SIMPLE);
				MarshalReaderStateToNative(nativeState, 0, state);
				return nativeState;
			}

			throw new ArgumentException("Cannot marshal this type");
		}

		public Object MarshalNativeToManaged(IntPtr pNativeData) {
			if (pNativeData.Equals(IntPtr.Zero))
				return null;

			DataType type = NativeDataType(pNativeData);
			Object ret;
			switch (type) {
				case DataType.SIMPLE:
					ret = new SCard.SCARD_READERSTATE();
					break;
				case DataType.ARRAY:
					ret = new SCard.SCARD_READERSTATE[NativeArrayLength(pNativeData)];
					break;
				default:
					throw new ArgumentException("Cannot marshal this native data");
			}
			MarshalNativeToManaged(pNativeData, ref ret);
			return ret;
		}

		/// <summary>
		/// The header count must match the target: an array of another length, or a single record
		/// with a count other than one, throws. A zero pointer leaves a non-null target unchanged
		/// and rejects a null one.
		/// </summary>
		public void MarshalNativeToManaged(IntPtr pNativeData, ref Object ManagedObj) {
			if (pNativeData.Equals(IntPtr.Zero)) {
				if (ManagedObj == null)
					throw new ArgumentException("Cannot marshal this native data to target object");
				return;
			}

			int size = NativeArrayLength(pNativeData);

			if (typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj)) {
				if (size != ((SCard.SCARD_READERSTATE[])ManagedObj).Length) { throw new ArgumentException("Cannot marshal this native data to target object"); }

				for (int i = 0; i < size; i++) {
					int offset = i * readerStateSize;
					MarshalNativeToReaderState(ref ((SCard.SCARD_READERSTATE[])ManagedObj)[i], pNativeData, offset);
				}
				return;
			}

			if (typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj)) {
				// The record is filled through a local copy and then assigned back to ManagedObj,
				// so the caller's reference receives the result.
				SCard.SCARD_READERSTATE state = (SCard.SCARD_READERSTATE)ManagedObj;
				if (size != 1) {
					throw new ArgumentException("Cannot marshal this native data to target object");
				}
				MarshalNativeToReaderState(ref state, pNativeData, 0);
				ManagedObj = state;
				return;
			}

			throw new ArgumentException("Cannot marshal this type");
		}
		#endregion
	}

}
