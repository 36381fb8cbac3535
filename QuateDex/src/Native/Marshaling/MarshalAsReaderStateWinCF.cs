/*
 * Converts SCARD_READERSTATE records, singly or as arrays, between managed structs and a native
 * block whose fields sit at hand-computed offsets. MarshalManagedToNative allocates the block
 * through AllocNative, tagged SIMPLE or ARRAY, and writes the records one after another. Each
 * record stores its reader name as a pointer to a separately allocated native string.
 * MarshalNativeToManaged reads the tag and record count back from the pointer to build a target,
 * then fills it through the ref overload, which also accepts a struct or array the caller already
 * has. CleanUpNativeData frees each name string before the block, and both GetInstance methods
 * return one shared instance.
 */
#region Usings

using System;
using System.Runtime.InteropServices;

using QuateDex.Native.Marshaling;

#endregion Usings

namespace QuateDex.Native.Marshaling
{
	internal class MarshalAsReaderStateWinCF : CustomMarshalerBaseCompact, ZCCustomMarshaler
	{
		private static IntPtr AllocNativeReaderStates(int count, CustomMarshalerBaseCompact.DataType type)
		{
			// The caller passes only the record size, count and kind; later readers get the kind
			// and count back from the pointer itself through NativeDataType and NativeArrayLength.
			return CustomMarshalerBaseCompact.AllocNative(readerStateSize, count, type);
		}

		/// <summary>
		/// Writes a SCARD_READERSTATE structure into unmanaged memory.
		/// </summary>
		/// <param name="nativeBase"></param>
		/// <param name="offset"></param>
		/// <param name="source"></param>
		private void MarshalReaderStateToNative(IntPtr nativeBase, int offset, SCard.SCARD_READERSTATE source)
		{
			/* The structure is composed of
			 * IntPtr Reader;
			 * IntPtr UserData;
			 * Int32 CurrentState;
			 * Int32 EventState;
			 * Int32 Atr.Length;
			 * byte[36] Atr;
			 */
			// current state
			Marshal.WriteInt32(nativeBase, offset + offsetCurrentState, source.dwCurrentState);

			// event state
			Marshal.WriteInt32(nativeBase, offset + offsetEventState, source.dwEventState);

			// length of ATR array
			Marshal.WriteInt32(nativeBase, offset + offsetCbAtr, source.cbAtr);

			// user-set pointer
			MarshalAsReaderStateWinCF.WriteNativePointer(nativeBase, offset + offsetUserData, source.pvUserData);

			// name of the reader
			IntPtr readerPtr = UnicodeNativeString.ToNativeString(source.szReader);
			// The record holds only a pointer to the name. From here on that native string belongs
			// to the block and is released per record in FreeNativeReaderState.
			MarshalAsReaderStateWinCF.WriteNativePointer(nativeBase, offset + offsetReader, readerPtr);

			// card ATR
			if (source.rgbAtr != null)
			{
				int length = source.rgbAtr.Length;
				// The fixed ATR area holds at most lengthRgbAtr bytes, so a 40-byte rgbAtr copies
				// only its first 36.
				if (length > lengthRgbAtr)
				{
					length = lengthRgbAtr;
				}

				// When rgbAtr is null this copy is skipped, and the ATR area keeps whatever
				// AllocNative left there.
				IntPtr atrPtr = MarshalAsReaderStateWinCF.RelativePtr(nativeBase, offset + offsetRgbAtr);
				Marshal.Copy(source.rgbAtr, 0, atrPtr, length);
			}
		}

		/// <summary>
		/// Reads one record at offset back into target field by field. rgbAtr is always replaced by
		/// a new array of cbAtr bytes, so a cbAtr of 0 gives an empty array rather than null. The
		/// name is copied into a managed string, and its native string stays owned by the block.
		/// </summary>
		private void MarshalNativeToReaderState(ref SCard.SCARD_READERSTATE target, IntPtr nativeBase, int offset)
		{
			// store native reader name
			IntPtr readerPtr = MarshalAsReaderStateWinCF.ReadNativePointer(nativeBase, offset + offsetReader);

			// copy user data
			target.pvUserData = MarshalAsReaderStateWinCF.ReadNativePointer(nativeBase, offset + offsetUserData);

			// translate from IntPtr to String
			target.szReader = UnicodeNativeString.ToNetString(readerPtr);

			// copy event state
			target.dwEventState = Marshal.ReadInt32(nativeBase, offset + offsetEventState);

			// copy current state
			target.dwCurrentState = Marshal.ReadInt32(nativeBase, offset + offsetCurrentState);

			// copy ATR length
			target.cbAtr = Marshal.ReadInt32(nativeBase, offset + offsetCbAtr);

			// copy ATR
			target.rgbAtr = new byte[target.cbAtr];
			if (target.cbAtr > 0)
			{
				IntPtr atrPtr = MarshalAsReaderStateWinCF.RelativePtr(nativeBase, offset + offsetRgbAtr);
				Marshal.Copy(atrPtr, target.rgbAtr, 0, target.cbAtr);
			}
		}

		/// <summary>
		/// Frees memory of an unmanaged reader state area
		/// </summary>
		private void FreeNativeReaderState(IntPtr state)
		{
			if (state.Equals(IntPtr.Zero))
			{
				return;
			}

			// NativeArrayLength counts records for both kinds. A SIMPLE block must report 1 so
			// that its single name string is freed, which is the same count the single-struct path
			// of the ref overload requires.
			int length = NativeArrayLength(state);
			for (int i = 0; i < length; i++)
			{
				int offset = i * readerStateSize;

				// Free strings of card reader names
				IntPtr readerPtr = MarshalAsReaderStateWinCF.ReadNativePointer(state, offset + offsetReader);
				// Each name string must be freed while the block still holds its pointer; freeing
				// the block first would lose the pointers.
				NativeString.FreeNativeString(readerPtr);
			}

			MarshalAsReaderStateWinCF.FreeNative(state);
		}

		/// <summary>
		/// Private constructor to enforce singleton behaviour of this marshaler type.
		/// </summary>
		private MarshalAsReaderStateWinCF()
		{
		}

		/// <summary>
		/// Custom marshalers must implement this method.
		/// </summary>
		/// <param name="cookie"></param>
		/// <returns></returns>
		public static System.Runtime.InteropServices.ICustomMarshaler GetInstance(String cookie)
		{
			// The cookie is ignored, and every call gets the single instance in ms.
			return ms;
		}

		/// <summary>
		/// Returns a cached instance to our implementation.
		/// </summary>
		/// <param name="cookie"></param>
		/// <returns></returns>
		public static MarshalAsReaderStateWinCF GetZCInstance(String cookie)
		{
			return ms;
		}

		/// <summary>
		/// Cleans up managed data occupied when a structure was marshaled
		/// </summary>
		/// <param name="ManagedObj"></param>
		public void CleanUpManagedData(object ManagedObj)
		{
			// No managed data occupied so far
		}

		/// <summary>
		/// Cleans up native data occupied when a structure was marshaled
		/// </summary>
		/// <param name="pNativeData"></param>
		public void CleanUpNativeData(IntPtr pNativeData)
		{
			FreeNativeReaderState(pNativeData);
		}

		/// <summary>
		/// Reports the size of one record even when an array was marshaled. With a PointerSize of 8
		/// that is 2*8+12+36 = 64 bytes.
		/// </summary>
		public int GetNativeDataSize()
		{
			return readerStateSize;
		}

		/// <summary>
        /// Custom marshalers must implement this method.
        /// </summary>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
			// Handle null references gracefully
			if (ManagedObj == null)
				return IntPtr.Zero;

			// Array of reader states has been passed into SCardGetStatusChange
			if (typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj))
			{
				// Convert to array of SCARD_READERSTATE for easier enumeration
				SCard.SCARD_READERSTATE[] states = (SCard.SCARD_READERSTATE[])ManagedObj;

				// Get memory to store all reader states
				IntPtr result = AllocNativeReaderStates(states.Length, CustomMarshalerBaseCompact.DataType.ARRAY);

				// Marshal reader states one after another
				for (int i = 0; i < states.Length; i++)
				{
					// Records are packed back to back with no gap, so with 64-byte records the
					// third state (i = 2) starts at byte 128.
					int offset = i * readerStateSize;
					this.MarshalReaderStateToNative(result, offset, states[i]);
				}

				// Return base of native memory area
				return result;
			}

			// A single SCardReaderState was passed to marshal
			if (typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj))
			{
				SCard.SCARD_READERSTATE state = (SCard.SCARD_READERSTATE)ManagedObj;

				// Get memory to store a single reader state
				IntPtr result = AllocNativeReaderStates(1, CustomMarshalerBaseCompact.DataType.SIMPLE);

				// Marshal reader state
				this.MarshalReaderStateToNative(result, 0, state);

				// Return base of native memory area
				return result;
			}

			throw new ArgumentException("Cannot marshal this type");
		}

		/// <summary>
        /// Custom marshalers must implement this method.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
			// Handle null references gracefully
			if (pNativeData.Equals(IntPtr.Zero))
				return null;

			// Read and interpret indicator before the managed data
			CustomMarshalerBaseCompact.DataType dataType = CustomMarshalerBaseCompact.NativeDataType(pNativeData);

			// Choose proper structure to return
			object result;
			// The tag stored at allocation decides whether a single struct or an array is built;
			// any other tag is rejected.
			switch (dataType)
			{
				// A compact structure was passed to MarshalNativeToManaged
				case CustomMarshalerBaseCompact.DataType.SIMPLE:
				{
					result = new SCard.SCARD_READERSTATE();
					break;
				}

				// An array of compact structures was passed to MarshalNativeToManaged
				case CustomMarshalerBaseCompact.DataType.ARRAY:
				{
					// The array is sized from the native count, so the ref overload's length check
					// always passes for it.
					result = new SCard.SCARD_READERSTATE[CustomMarshalerBaseCompact.NativeArrayLength(pNativeData)];
					break;
				}

				default:
				{
					throw new ArgumentException("Cannot marshal this native data");
				}
			}

			// result is passed by ref because, for a SIMPLE block, the overload replaces the boxed
			// struct with a filled copy.
			this.MarshalNativeToManaged(pNativeData, ref result);
			return result;
		}

		/// <summary>
		/// Fills a struct or array the caller supplies. A zero pointer leaves a non-null target
		/// unchanged and rejects a null one. A null target with a non-zero pointer reaches the
		/// final type error, because IsInstanceOfType returns false for null.
		/// </summary>
		public void MarshalNativeToManaged(IntPtr pNativeData, ref object ManagedObj)
		{
			// Handle null references gracefully
			if (pNativeData.Equals(IntPtr.Zero))
			{
				if (ManagedObj == null)
				{
					throw new ArgumentException("Cannot marshal this native data to target object");
				}

				return;
			}

			// How many reader states are serialized in memory
			int length = CustomMarshalerBaseCompact.NativeArrayLength(pNativeData);

			// ManagedObj is expected to be an array of SCARD_READERSTATE
			if (typeof(SCard.SCARD_READERSTATE[]).IsInstanceOfType(ManagedObj))
			{
				// The array must already have exactly as many elements as the block has records;
				// for 3 native records, a 2-element array is rejected rather than partly filled.
				if (length != ((SCard.SCARD_READERSTATE[])ManagedObj).Length)
				{
					throw new ArgumentException("Cannot marshal this native data to target object");
				}

				// Iterate over contained structures and copy them by-value to the managed side
				for (int i = 0; i < length; i++)
				{
					int offset = i * readerStateSize;
					MarshalNativeToReaderState(ref ((SCard.SCARD_READERSTATE[])ManagedObj)[i], pNativeData, offset);
				}

				return;
			}

			// ManagedObj is expected to be an compatible structure
			if (typeof(SCard.SCARD_READERSTATE).IsInstanceOfType(ManagedObj))
			{
				// Copy by-value
				SCard.SCARD_READERSTATE aux = (SCard.SCARD_READERSTATE)ManagedObj;

				// A single target struct accepts only a block holding exactly one record.
				if (length != 1)
				{
					throw new ArgumentException("Cannot marshal this native data to target object");
				}

				// aux is an unboxed copy, so the filled value reaches the caller only through the
				// reassignment of ManagedObj below.
				MarshalNativeToReaderState(ref aux, pNativeData, 0);

				// Assign updated result to target
				ManagedObj = aux;

				return;
			}

			throw new ArgumentException("Cannot marshal this type");
		}

		// Singleton cache instance for our marshaler
		private static MarshalAsReaderStateWinCF             ms = new MarshalAsReaderStateWinCF();

		// Length of unmanaged aperture reserved for a single SCARD_READERSTATE
		//
		// compiled manually - check in C code if in doubt
		// avoid sizeof()
		private static int                                   readerStateSize = 2 * CustomMarshalerBaseCompact.PointerSize + 12 + 36;

		// Offsets of selected field within structure
		//
		// compiled manually - check in C code if in doubt
		private static int                                   offsetReader = 0;
		/// <summary>
		/// Each offset builds on the one declared before it, and static initializers run in textual
		/// order, so reordering these declarations would make a field read an offset that is still
		/// zero. With a PointerSize of 8 the fields land at 0, 8, 16, 20, 24 and 28.
		/// </summary>
		private static int                                   offsetUserData = offsetReader + CustomMarshalerBaseCompact.PointerSize;
		private static int                                   offsetCurrentState = offsetUserData + CustomMarshalerBaseCompact.PointerSize;
		private static int                                   offsetEventState = offsetCurrentState + 4;
		private static int                                   offsetCbAtr = offsetEventState + 4;
		private static int                                   offsetRgbAtr = offsetCbAtr + 4;
		/// <summary>
		/// Must stay equal to the 36 added into readerStateSize, or the ATR copies would leave
		/// their area.
		/// </summary>
		private static int                                   lengthRgbAtr = 36;
	}
}
