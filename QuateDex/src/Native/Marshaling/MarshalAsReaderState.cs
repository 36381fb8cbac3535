/*
 * Custom marshaler that converts one SCARD_READERSTATE, or an array of them, to and from an
 * unmanaged block of consecutive fixed-size records, using byte offsets computed once in static
 * fields. Each record's reader name is written as a separately allocated UTF-16 string, and the
 * record stores its pointer. So a block from MarshalManagedToNative must go through
 * CleanUpNativeData, which frees those strings before the block. Both factories hand out one
 * shared instance. The record count and the single-versus-array kind fixed at allocation later
 * decide how native data is read back.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native.Marshaling
{
	internal class MarshalAsReaderState: CustomMarshalerBase, ZCCustomMarshaler
	{
		// indexes, namely offset's into READERSTATE
		static int offReader = 0, offUserData = offReader + PointerSize;
		/// <summary>
		/// Each initializer uses the ones declared before it, and C# runs static initializers in
		/// textual order, so moving a declaration up would make it read zero. With PointerSize 8
		/// the reader pointer sits at 0, user data at 8, current state at 16, event state at 20,
		/// ATR length at 24 and ATR bytes at 28.
		/// </summary>
		static int offCurrentState = offUserData + PointerSize;
		static int offEventState = offCurrentState + 4, offCbAtr = offEventState + 4;
		static int offRgbAtr = offCbAtr + 4;
		/// <summary>
		/// Size of the fixed ATR buffer; longer managed ATR arrays are cut to this many bytes when
		/// written.
		/// </summary>
		static int lenRgbAtr = 36;
		/// <summary>
		/// Two pointers, three 32-bit fields and the ATR buffer give 64 bytes per record with
		/// 8-byte pointers and 56 with 4-byte pointers.
		/// </summary>
		static int readerStateSize = 2 * PointerSize + 12 /* 3 * size of DWORD*/ + 36;

		/// <summary>
		/// This is the only instance, since the constructor is private and both factories return
		/// it, so the marshaler keeps no per-call state.
		/// </summary>
		static MarshalAsReaderState ms = new MarshalAsReaderState();

		private static IntPtr AllocNativeReaderStates(int count, DataType type) {
			return AllocNative(readerStateSize, count, type);
		}
		/// <summary>
		/// Fills the record at the given byte offset in the block. The reader name becomes a new
		/// unmanaged string that the record owns until FreeNativeReaderState, and a null name
		/// stores a zero pointer.
		/// </summary>
		private void MarshalReaderStateToNative(IntPtr nativeBase, int offset, SCard.SCARD_READERSTATE source) {
			Marshal.WriteInt32(nativeBase, offset + offCurrentState, (Int32)source.dwCurrentState);
			Marshal.WriteInt32(nativeBase, offset + offEventState, (Int32)source.dwEventState);
			Marshal.WriteInt32(nativeBase, offset + offCbAtr, (Int32)source.cbAtr);
			WriteNativePointer(nativeBase, offset + offUserData, source.pvUserData);

			IntPtr nativeString = UnicodeNativeString.ToNativeString(source.szReader);
			WriteNativePointer(nativeBase, offset + offReader, nativeString);

			// A null ATR leaves the ATR buffer untouched; otherwise at most 36 bytes are copied,
			// so a 40-byte array writes only its first 36.
			if (source.rgbAtr != null) {
				int atrLength = source.rgbAtr.Length;
				if (atrLength > lenRgbAtr) atrLength = lenRgbAtr;
				IntPtr dest = RelativePtr(nativeBase, offset + offRgbAtr);
				Marshal.Copy(source.rgbAtr, 0, dest, atrLength);
			}
		}

		/// <summary>
		/// Reads one record back into target and copies the reader name into a managed string
		/// without freeing the native one. rgbAtr is sized from the stored cbAtr, so a zero count
		/// gives an empty array.
		/// </summary>
		private void MarshalNativeToReaderState(ref SCard.SCARD_READERSTATE target, IntPtr nativeBase, int offset) {
			IntPtr readerPtr = ReadNativePointer(nativeBase, offset + offReader);
			target.pvUserData = ReadNativePointer(nativeBase, offset + offUserData);
			target.szReader = UnicodeNativeString.ToNetString(readerPtr);
			target.dwEventState = (Int32) Marshal.ReadInt32(nativeBase, offset + offEventState);
			target.dwCurrentState = (Int32) Marshal.ReadInt32(nativeBase, offset + offCurrentState);
			target.cbAtr = (Int32) Marshal.ReadInt32(nativeBase, offset + offCbAtr);
			target.rgbAtr = new byte[target.cbAtr];
			if (target.cbAtr > 0) {
				IntPtr src = RelativePtr(nativeBase, offset + offRgbAtr);
				Marshal.Copy(src, target.rgbAtr, 0, target.cbAtr);
			}
		}

		/// <summary>
		/// A zero pointer is ignored; otherwise each record's reader string is freed first, using
		/// the record count read from the block, and the block last.
		/// </summary>
		private void FreeNativeReaderState(IntPtr state) {
			if (state.Equals(IntPtr.Zero)) return;

			int count = NativeArrayLength(state);
			IntPtr nativeString;

			for(int i = 0; i < count; i++) {
				int offset = i * readerStateSize;
				nativeString = ReadNativePointer(state, offset + offReader);
				NativeString.FreeNativeString(nativeString);
			}

			FreeNative(state);
		}

		/// <summary>
		/// Must not be public, since we want to force the application (user)
		/// to use GetInstance().
		/// </summary>
		private MarshalAsReaderState() {}

		/* COM: ICustomMarshaler */
		public static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string cookie) {
			// The cookie is ignored; every caller shares ms.
			return ms;
		}

		public static MarshalAsReaderState GetZCInstance(string cookie) {
			return ms;
		}

		public void CleanUpManagedData(object ManagedObj) {
		}

		public void CleanUpNativeData(IntPtr pNativeData) {
			FreeNativeReaderState(pNativeData);
		}

		public int GetNativeDataSize() {
			return readerStateSize;
		}

		/// <summary>
		/// A null object gives a zero pointer, and any type other than a reader state or an array
		/// of them throws.
		/// </summary>
		public IntPtr MarshalManagedToNative(object ManagedObj) {
			if (ManagedObj == null) return IntPtr.Zero;

			if (typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj)) {
				SCard.SCARD_READERSTATE[] source = (SCard.SCARD_READERSTATE[]) ManagedObj;
				// The block is tagged ARRAY with one record per element; a lone struct gets a
				// SIMPLE block of one record below.
				IntPtr nativeBase = AllocNativeReaderStates(source.Length, DataType.ARRAY);
				for(int i = 0; i < source.Length; i++) {
					int offset = i * readerStateSize;
					MarshalReaderStateToNative(nativeBase, offset, source[i]);
				}
				return nativeBase;


			} else if (typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj)) {
				SCard.SCARD_READERSTATE source = (SCard.SCARD_READERSTATE) ManagedObj;
				IntPtr nativeBase = AllocNativeReaderStates(1, DataType.SIMPLE);
				MarshalReaderStateToNative(nativeBase, 0, source);
				return nativeBase;
			} else
				throw new ArgumentException("Cannot marshal this type");
		}

		public Object MarshalNativeToManaged(IntPtr pNativeData) {
			if (pNativeData.Equals(IntPtr.Zero)) return null;

			Object target;
			// Builds an empty target matching the kind recorded in the block, with one element per
			// record for arrays, then lets the overload below fill it.
			switch ( NativeDataType(pNativeData) ) {
			case DataType.SIMPLE:
				target = new SCard.SCARD_READERSTATE();
				break;
			case DataType.ARRAY:
				target = new SCard.SCARD_READERSTATE[ NativeArrayLength(pNativeData) ];
				break;
			default:
				throw new ArgumentException("Cannot marshal this native data");
			}
			MarshalNativeToManaged(pNativeData, ref target);
			return target;

		}

		public void MarshalNativeToManaged(IntPtr pNativeData, ref object ManagedObj) {
			// A zero pointer leaves a supplied target unchanged and throws only when there is no
			// target.
			if (pNativeData.Equals(IntPtr.Zero)) {
				if (ManagedObj == null)
					throw new ArgumentException("Cannot marshal this native data to target object");
				return;
			}

			int nativeEntries = NativeArrayLength(pNativeData);

			if ( typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj) ) {
				// An array target must have exactly one element per native record.
				if ( nativeEntries != ((SCard.SCARD_READERSTATE[]) ManagedObj).Length )
					throw new ArgumentException("Cannot marshal this native data to target object");

				for(int i = 0; i < nativeEntries; i++) {
					int offset = i * readerStateSize;
					MarshalNativeToReaderState(ref ((SCard.SCARD_READERSTATE[]) ManagedObj)[i], pNativeData, offset);
				}
				return;

			} else if ( typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj) ) {
				SCard.SCARD_READERSTATE asrmm = (SCard.SCARD_READERSTATE) ManagedObj;
				if (nativeEntries != 1)
					throw new ArgumentException("Cannot marshal this native data to target object");
				MarshalNativeToReaderState(ref asrmm, pNativeData, 0);
				// Assigning back makes the filled value visible through ManagedObj even when the
				// type is a value type, whose unboxed copy would otherwise be lost.
				ManagedObj = asrmm;
				return;
			} else
				throw new ArgumentException("Cannot marshal this type");
		}
	}
}
