using System;

namespace BasicCard {
    /// <summary>
    /// <para>Encapsulates APDU's and other data blocks.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public class ByteBuffer : System.ICloneable, System.IComparable {

        /// <summary>
        /// <para>Default constructor.</para>
        /// </summary>
        public ByteBuffer() : this(256) {
        }

        /// <summary>
        /// <para>Constructor that specifies an initial capacity for the data
        /// block.</para>
        /// </summary>
        /// <param name="capacity">initial capacity in bytes
        /// </param>
        public ByteBuffer(int capacity) {
            // Capacity is fixed for the life of the object. Nothing here grows the array, so every
            // append or length change past it throws.
            data = new byte[capacity];
            dataLen = 0;
        }

        /// <summary>
        /// <para>Constructor that initialises data block from another byte
        /// array.</para>
        /// </summary>
        /// <param name="data">initial data from which to create object
        /// </param>
        public ByteBuffer(byte[] data) {
            // A null source gives an empty, zero-capacity buffer instead of throwing.
            this.data = new byte[data != null ? data.Length : 0];
            if (data != null) {
                Array.Copy(data, 0, this.data, 0, data.Length);
                dataLen = data.Length;
            } else {
                dataLen = 0;
            }
        }

        /// <summary>
        /// <para>Constructor that copies a portion of another byte array.</para>
        /// </summary>
        /// <param name="data">initial data from which to create object
        /// </param>
        /// <param name="startpos">starting position within "data".
        /// </param>
        /// <param name="length">length of data to copy from "data".
        /// </param>
        public ByteBuffer(byte[] data, int startpos, int length) {
            // The array is sized to length even when data is null. That case gives a buffer with
            // spare capacity but no content.
            this.data = new byte[length];
            if (data != null) {
                Array.Copy(data, startpos, this.data, 0, length);
                dataLen = length;
            } else {
                dataLen = 0;
            }
        }

        /// <summary>
        /// <para>get and set the length of the data in the object</para>
        /// </summary>
        public int Length {
            get {
                return dataLen;
            }
            set {
                // Growing the length zero-fills the newly exposed bytes, so stale contents from an
                // earlier, longer use never reappear. Shrinking only moves the end marker.
                if (value > data.Length) {
                    throw new IndexOutOfRangeException("capacity exceeded");
                }
                for (int n=dataLen; n<value; n++) {
                    data[n] = 0;
                }
                dataLen = value;
            }
        }

        /// <summary>
        /// <para>get the capacity of the buffer within the object.</para>
        /// </summary>
        public int Capacity {
            get {
                return data.Length;
            }
        }

        /// <summary>
        /// <para>get and set a byte within the object data.</para>
        /// <param name="index">index within the object data</param>
        /// </summary>
        /// <exception cref="System.IndexOutOfRangeException">If index is greater
        /// than the current length and also greater than the buffer capacity.
        /// In the latter case, see Length
        /// </exception>
        public byte this[int index] {
            get {
                // Reads are bounded by the logical length, not the capacity. Negative indexes fall
                // through to the array's own bounds check.
                if (index >= dataLen) {
                    throw new IndexOutOfRangeException();
                }
                return data[index];
            }
            set {
                if (index >= dataLen) {
                    // Writing past the current end extends the data, zero-filling any gap. For
                    // example, with length 2, writing index 5 zeroes indexes 2 to 4 and sets the
                    // length to 6.
                    if (index >= data.Length) {
                        throw new IndexOutOfRangeException();
                    }
                    for (int n=dataLen; n<index; n++) {
                        data[n] = 0;
                    }
                    data[index] = value;
                    dataLen = index + 1;
                } else {
                    data[index] = value;
                }
            }
        }

        /// <summary>
        /// <para>get a byte array from within the object data.</para>
        /// </summary>
        /// <param name="index">index within the object data</param>
        /// <param name="length">number of bytes to copy into the result</param>
        /// <exception cref="System.IndexOutOfRangeException">If index+length is
        /// greater than length
        /// </exception>
        public byte[] GetBytes(int index, int length) {
            // Checked against the logical length, so bytes beyond Length are never returned even
            // when capacity holds them.
            if (index + length > dataLen) {
                throw new IndexOutOfRangeException();
            }
            byte[] shortData = new byte[length];
            Array.Copy(data, index, shortData, 0, length);
            return shortData;
        }


        /// <summary>
        /// <para>Return a 16-bit integer at the specified position in the 
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <exception cref="System.IndexOutOfRangeException">If byteIndex+2 is
        /// greater than length
        /// </exception>
        public short GetShort(int byteIndex) {
            // Big-endian: bytes 0x12 0x34 give 0x1234. The ushort-to-short cast keeps the bit
            // pattern, so 0xFF 0xFE gives -2.
            ushort value = this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex];
            return (short)value;
        }

        /// <summary>
        /// <para>Set a 16-bit integer at the specified position in the
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <param name="value">value to insert into buffer</param>
        public void SetShort(int byteIndex, short value) {
            // Writes through the indexer, so setting past the end extends Length exactly as a
            // single-byte write would.
            this[byteIndex++] = (byte)((value >> 8) & 0xFF);
            this[byteIndex]    = (byte)(value & 0xFF);
        }

        /// <summary>
        /// <para>Return a 32-bit integer at the specified position in the 
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <exception cref="System.IndexOutOfRangeException">If byteIndex+4 is
        /// greater than length
        /// </exception>
        public int GetInt(int byteIndex) {
            // Big-endian assembly in a uint so no sign extension happens while shifting. The final
            // cast reinterprets the bits, so 0xFFFFFFFF gives -1.
            uint value = this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex];
            return (int)value;
        }

        /// <summary>
        /// <para>Set a 32-bit integer at the specified position in the
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <param name="value">value to insert into buffer</param>
        public void SetInt(int byteIndex, int value) {
            // Most significant byte first, matching GetInt. The & 0xFF removes any sign bits left
            // by the arithmetic shift.
            this[byteIndex++] = (byte)((value >> 24) & 0xFF);
            this[byteIndex++] = (byte)((value >> 16) & 0xFF);
            this[byteIndex++] = (byte)((value >> 8) & 0xFF);
            this[byteIndex]    = (byte)(value & 0xFF);
        }


        /// <summary>
        /// <para>Return a 64-bit integer at the specified position in the 
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <exception cref="System.IndexOutOfRangeException">If byteIndex+8 is
        /// greater than length
        /// </exception>
        public long GetLong(int byteIndex) {
            // Same big-endian pattern as GetInt, widened to eight bytes in a ulong.
            ulong value = this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex++];
            value <<= 8;
            value |= this[byteIndex];
            return (long)value;
        }

        /// <summary>
        /// <para>Set a 64-bit integer at the specified position in the
        /// buffer, encoded network byte order.</para>
        /// </summary>
        /// <param name="byteIndex">index within the object data</param>
        /// <param name="value">value to insert into buffer</param>
        public void SetLong(int byteIndex, long value) {
            // Most significant byte first, matching GetLong.
            this[byteIndex++] = (byte)((value >> 56) & 0xFF);
            this[byteIndex++] = (byte)((value >> 48) & 0xFF);
            this[byteIndex++] = (byte)((value >> 40) & 0xFF);
            this[byteIndex++] = (byte)((value >> 32) & 0xFF);
            this[byteIndex++] = (byte)((value >> 24) & 0xFF);
            this[byteIndex++] = (byte)((value >> 16) & 0xFF);
            this[byteIndex++] = (byte)((value >> 8) & 0xFF);
            this[byteIndex]    = (byte)(value & 0xFF);
        }

        /// <summary>
        /// <para>Append a byte to the object data.</para>
        /// </summary>
        /// <param name="value">value to add to end of object data</param>
        /// <exception cref="System.IndexOutOfRangeException">If buffer will not
        /// extend.
        /// </exception>
        public void Append(byte value) {
            // Throws instead of growing the buffer, because capacity is fixed.
            if (dataLen + 1 > data.Length) {
                throw new IndexOutOfRangeException("capacity exceeded");
            }
            data[dataLen] = value;
            dataLen++;
        }

        /// <summary>
        /// <para>Append a byte array to the object data.</para>
        /// </summary>
        /// <param name="values">value to copy to end of object data</param>
        /// <exception cref="System.IndexOutOfRangeException">If buffer will not
        /// extend.
        /// </exception>
        public void Append(byte[] values) {
            // A null array is ignored, while a null argument to the three-argument overload throws
            // from Array.Copy.
            if (values != null) {
                if (dataLen + values.Length > data.Length) {
                    throw new IndexOutOfRangeException("capacity exceeded");
                }
                Array.Copy(values, 0, data, dataLen, values.Length);
                dataLen += values.Length;
            }
        }

        /// <summary>
        /// <para>Append part of a byte array to the object data.</para>
        /// </summary>
        /// <param name="values">value to copy to end of object data</param>
        /// <param name="startpos">starting position within "values".
        /// </param>
        /// <param name="len">length of data to copy from "value".
        /// </param>
        /// <exception cref="System.IndexOutOfRangeException">If buffer will not
        /// extend.
        /// </exception>
        public void Append(byte[] values, int startpos, int len) {
            // Only the destination room is checked here. Bad startpos or len values relative to
            // values are left to Array.Copy to reject.
            if (dataLen + len > data.Length) {
                throw new IndexOutOfRangeException("capacity exceeded");
            }
            Array.Copy(values, startpos, data, dataLen, len);
            dataLen += len;
        }

        /// <summary>
        /// <para>Return the data in the object as a byte array.</para>
        /// </summary>
        public byte[] GetData() {
            // Returns a new array of exactly Length bytes, so callers can change it without
            // affecting the buffer.
            byte[] copy = new byte[dataLen];
            Array.Copy(data, 0, copy, 0, dataLen);
            return copy;
        }

        /// <summary>
        /// <para>Return the internal buffer as a byte array.</para>
        /// The length of the returned data is the same as the capacity of the object.
        /// </summary>
        public byte[] GetBuffer() {
            // Returns the live internal array at full capacity, not a copy. Writes through it
            // change this buffer, and bytes past Length are meaningless.
            return data;
        }

        /// <summary>
        /// <para>Tests to see if two objects of this type are equal.</para>
        /// <para>Test for equality tests for object value, not object identity.
        /// </para>
        /// <param name="obj">Object to compare this object with.</param>
        /// </summary>
        public override bool Equals(object obj) {
            if ((object)this == obj) {
                return true;
            }
            if (obj == null) {
                return false;
            }
            if (this.GetType().IsInstanceOfType(obj)) {
                ByteBuffer comp = (ByteBuffer)obj;
                // Compares only the logical contents, so buffers with different capacities but the
                // same bytes are equal.
                if (comp.Length != this.Length) {
                    return false;
                }
                for (int i=0; i<dataLen; i++) {
                    if (data[i] != comp.data[i]) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// <para>Generate a hashcode from the object's state.</para>
		/// Not a high quality hashcode generator, just a simple checksum.
        /// </summary>
        public override int GetHashCode() {
            // The sum depends only on the byte values, so it stays consistent with Equals: equal
            // contents always give equal hashes. Reordered bytes collide, since 01 02 and 02 01
            // both give 3.
            int result = 0;
            for (int i=0; i<dataLen; i++) {
                result += (int)data[i];
            }
            return result;
		}

        /// <summary>
        /// <para>Return a string representation of this object.</para>
        /// </summary>
        public override string ToString() {
            // Hex of the logical contents only. Capacity is not shown.
            return BasicCard.Tools.HexString(GetData());
        }

        /// <summary>
        /// <para>Compare a byte array with this byte buffer.</para>
        /// <param name="data">A byte array to compare this buffer with.</param>
        /// </summary>
        public int CompareTo(byte[] data) {
            // The ordering is length first and then bytes, not lexicographic. Any longer buffer
            // sorts after any shorter one, so 00 00 is greater than FF. Bytes compare as unsigned
            // values.
            if (dataLen == data.Length) {
                for (int i=0; i<dataLen; i++) {
                    if (this.data[i] != data[i]) {
                        if (this.data[i] >= data[i]) {
                            return 1;
                        } else {
                            return -1;
                        }
                    }
                }
                return 0;
            }
            if (dataLen >= data.Length) {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// <para>Compare another byte buffer with this byte buffer.</para>
        /// <param name="data">A byte buffer to compare this buffer with.</param>
        /// </summary>
        public int CompareTo(ByteBuffer data) {
            // Same length-then-bytes ordering as the byte[] overload, so the two overloads agree
            // for equal contents.
            if (dataLen == data.dataLen) {
                for (int i=0; i<dataLen; i++) {
                    if (this.data[i] != data.data[i]) {
                        if (this.data[i] >= data.data[i]) {
                            return 1;
                        } else {
                            return -1;
                        }
                    }
                }
                return 0;
            }
            if (dataLen >= data.dataLen) {
                return 1;
            }
            return -1;
        }

        // ICloneable

        /// <summary>
        /// <para>Return a copy of this object.</para>
        /// </summary>
        public object Clone() {
            // The clone gets its own copy of the data array, so writes to either do not show in
            // the other. Capacity and dataLen are carried over.
            ByteBuffer copy = (ByteBuffer)MemberwiseClone();
            copy.data = (byte[])data.Clone();
            return copy;
        }

        /// <summary>
        /// <para>Implements IComparable interface.</para>
        /// <param name="obj">object of same type to compare to.</param>
        /// </summary>
        public int CompareTo(object obj) {
            // Accepts this type, subclasses of it, or a raw byte[]. Anything else, including null,
            // throws ArgumentOutOfRangeException.
            if (this.GetType().IsInstanceOfType(obj)) {
                return this.CompareTo((ByteBuffer)obj);
            } else if (typeof(byte[]).IsInstanceOfType(obj)) {
                return this.CompareTo((byte[])obj);
            } else {
                throw new ArgumentOutOfRangeException();
            }
        }

        private byte[]        data;
        private int           dataLen;
    }
}
