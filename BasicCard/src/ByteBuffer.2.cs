/*
 * Keeps a fixed-size byte array plus a count of its leading valid bytes, and checks indexer reads,
 * indexer writes and appends against one of those two limits. Reads must fall below the valid
 * length, while writes may land anywhere below the capacity and raise the valid length,
 * zero-filling any gap. The big-endian Get and Set helpers go through the indexer, so they share
 * its checks and its growth rule. Equality, hashing, ordering and the hex string look only at the
 * valid bytes.
 */
using System;

namespace BasicCard 
{
	/// <summary>
	/// A class that implements array functions. Makes it easier to deal with byte arrays by joining multiple items
	/// in a single instance.
	/// 
	/// Also we can append etc.
	/// </summary>
	[Serializable()]
	[CLSCompliant(true)]
	public class ByteBuffer : ICloneable, IComparable 
	{
		/// <summary>
		/// Only the constructors assign this array, and Clone does so for the copy, so capacity is
		/// fixed once the buffer is built.
		/// </summary>
		private byte[] data;
		/// <summary>
		/// Count of leading valid bytes in data; bytes past it are ignored by reads, comparisons
		/// and hashing.
		/// </summary>
		private int dataLen;

		/// <summary>
		/// Constructor with default array capacity of 256.
		/// </summary>
		public ByteBuffer() : this(256)
		{
		}

		/// <summary>
		/// Constructor with explicitly given capacity. 
		/// </summary>
		/// <param name="capacity">the capacity of the array</param>
		public ByteBuffer(int capacity)
		{
			// A new buffer has its full capacity but no valid bytes, so reading index 0 throws
			// until something is written or appended.
			this.data = new byte[capacity];
			this.dataLen = 0;
		}

		/// <summary>
		/// Constructor that bases on an existing array.
		/// 
		/// The parameter <paramref>data</paramref> will be copied, therefore it is safe
		/// to change <paramref>data</paramref> afterwards.
		/// </summary>
		/// <param name="data">the byte array on which this instance should be based</param>
		public ByteBuffer(byte[] data)
		{
			// A null source gives a zero-capacity buffer on which any write or append throws;
			// otherwise the buffer starts full, with Length equal to Capacity.
			this.data = new byte[data != null ? data.Length : 0];
			if (data != null) 
			{
				Array.Copy((Array)data, 0, (Array)this.data, 0, data.Length);
				dataLen = data.Length;
			}
			else
			{
				dataLen = 0;
			}
		}
		
		/// <summary>
		/// Constructor that bases on an existing array, specifying where and how much to copy.
		/// 
		/// The parameter <paramref>data</paramref> will be copied, therefore it is safe
		/// to change <paramref>data</paramref> afterwards.
		/// </summary>
		/// <param name="data">the byte array on which this instance should be based</param>
		/// <param name="startpos">copy start position</param>
		/// <param name="length">count of bytes to be copied</param>
		public ByteBuffer(byte[] data, int startpos, int length)
		{
			// Capacity is length even for a null source, which gives an empty buffer with room for
			// length bytes.
			this.data = new byte[length];
			if (data != null) 
			{
				Array.Copy((Array)data, startpos, (Array)this.data, 0, length);
				dataLen = length;
			}
			else
			{
				dataLen = 0;
			}
		}
		
		/// <summary>
		/// The valid array length.
		/// </summary>
		public int Length
		{
			get
			{
				return dataLen;
			}

			set
			{
				// Shrinking leaves the old bytes in the array but invalid; growing zero-fills the
				// new range first, so after setting Length from 4 to 1 and then to 3, bytes 1 and
				// 2 read as zero.
				if (value > data.Length) 
				{
					throw new ArgumentOutOfRangeException("capacity exceeded");
				} 
				else 
				{
					for (int i=dataLen; i<value; i++) 
					{
						data[i] = 0;
					}
					dataLen = value;
				}
			}
		}

		
		/// <summary>
		/// The maximum length to which this array can grow.
		/// </summary>
		public int Capacity
		{
			get
			{
				return data.Length;
			}
		}

		/// <summary>
		/// Get a byte out of this array.
		/// </summary>
		/// <param name="index">the offset of the byte</param>
		/// <returns>the byte at position <paramref>index</paramref></returns>
		public byte this[int index]
		{
			get
			{
				if (index >= dataLen) 
				{
					throw new ArgumentOutOfRangeException();
				}
				return data[index];
			}

			set
			{
				// Writing at or past the valid length raises it to index+1 and zero-fills the gap:
				// with Length 2, writing index 5 clears bytes 2 to 4 and sets Length to 6. A write
				// at or past capacity throws and changes nothing.
				if (index >= dataLen) 
				{
					if (index >= data.Length)
					{
						throw new ArgumentOutOfRangeException();
					}
					for (int i=dataLen; i<index; i++) 
					{
						data[i] = 0;
					}
					data[index] = value;
					dataLen = index+1;
				}
				else
				{
					data[index] = value;
				}
			}
		}

		/// <summary>
		/// Gets a part of this array.
		/// </summary>
		/// <param name="index">the offset at which the output begins</param>
		/// <param name="length">the length of the part</param>
		/// <returns>a part of this array</returns>
		public byte[] GetBytes(int index, int length) 
		{
			// The whole range must lie inside the valid bytes: with Length 6, index 4 with length
			// 2 passes but length 3 throws.
			if (index + length > dataLen) 
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] result = new byte[length];
			Array.Copy((Array)data, index, (Array)result, 0, length);
			return result;
		}
		
		/// <summary>
		/// Gets a unsigned short value, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index of the short to return</param>
		public short GetShort(int byteIndex) 
		{
			uint acc = this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex];
			// The cast keeps bit 15 as the sign, so bytes FF FE read back as -2, not 65534.
			return (short)(acc);
		}

		/// <summary>
		/// Stores a 16-bit short value into this array, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index at which to store the value</param>
		/// <param name="value">the short value to store</param>
		public void SetShort(int byteIndex, short value) 
		{
			// The high byte is written first through the indexer, so writing just past the valid
			// bytes appends. If the second index is past capacity, the first byte and the raised
			// Length remain when the exception is thrown.
			this[byteIndex++] = (byte)((value >> 8) & 0xff);
			this[byteIndex] = (byte)(value & 0xff);
		}

		/// <summary>
		/// Gets unsigned 24-bit integer, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index of the integer to return</param>
		public int Get24BitInt(int byteIndex) 
		{
			// Only three bytes are read, so the result stays between 0 and 0xFFFFFF; bytes 01 02
			// 03 give 66051.
			uint acc = this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex];
			return (int)(acc);
		}

		/// <summary>
		/// Stores a unsigned 24-bit integer value into this array, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index at which to store the value</param>
		/// <param name="value">the int value to store</param>
		public void Set24BitInt(int byteIndex, int value) 
		{
			// The top byte of value is dropped, so -1 is stored as FF FF FF and reads back as
			// 0xFFFFFF.
			this[byteIndex++] = (byte)((value >> 16) & 0xff);
			this[byteIndex++] = (byte)((value >> 8) & 0xff);
			this[byteIndex] = (byte)(value & 0xff);
		}

		/// <summary>
		/// Gets an int value, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index of the integer</param>
		public int GetInt(int byteIndex) 
		{
			uint acc = this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex];
			// Under the default unchecked arithmetic the cast keeps the bits, so bytes 80 00 00 00
			// read back as int.MinValue.
			return (int)(acc);
		}

		/// <summary>
		/// Stores an int value into this array, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index at which to store the value</param>
		/// <param name="value">the int value to store</param>
		public void SetInt(int byteIndex, int value) 
		{
			this[byteIndex++] = (byte)((value >> 24) & 0xff);
			this[byteIndex++] = (byte)((value >> 16) & 0xff);
			this[byteIndex++] = (byte)((value >> 8) & 0xff);
			this[byteIndex] = (byte)(value & 0xff);
		}

		/// <summary>
		/// Gets a long value, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index of the long</param>
		public long GetLong(int byteIndex) 
		{
			// Eight bytes build a ulong, most significant first, and the final cast turns bit 63
			// into the sign.
			ulong acc = this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex++];
			acc <<= 8;
			acc |= this[byteIndex];
			return (long)(acc);
		}

		/// <summary>
		/// Stores a long value into this array, beginning at byte <paramref>byteIndex</paramref>.
		/// </summary>
		/// <param name="byteIndex">the index at which to store the value</param>
		/// <param name="value">the long value to store</param>
		public void SetLong(int byteIndex, long value) 
		{
			// Masking each shifted value with 0xff keeps exactly one byte, so negative values
			// round-trip through GetLong.
			this[byteIndex++] = (byte)((value >> 56) & 0xff);
			this[byteIndex++] = (byte)((value >> 48) & 0xff);
			this[byteIndex++] = (byte)((value >> 40) & 0xff);
			this[byteIndex++] = (byte)((value >> 32) & 0xff);
			this[byteIndex++] = (byte)((value >> 24) & 0xff);
			this[byteIndex++] = (byte)((value >> 16) & 0xff);
			this[byteIndex++] = (byte)((value >> 8) & 0xff);
			this[byteIndex] = (byte)(value & 0xff);
		}

		/// <summary>
		/// Appends a value to the end of this array. The array length increases by 1.
		/// </summary>
		/// <param name="value">the value to append</param>
		public void Append(byte value) 
		{
			// The check comes before the write, so a full buffer throws with its contents and
			// Length unchanged.
			if (dataLen + 1 > data.Length)
			{
				throw new ArgumentOutOfRangeException("capacity exceeded");
			}
			data[dataLen] = value;
			dataLen++;
		} 

		/// <summary>
		/// Appends multiple values to the end of this array.
		/// </summary>
		/// <param name="values">the values to append</param>
		public void Append(byte[] values) 
		{
			// A null array is ignored; a too-long one throws before copying, so the append is all
			// or nothing.
			if (values != null) 
			{
				if (dataLen + values.Length > data.Length)
				{
					throw new ArgumentOutOfRangeException("capacity exceeded");
				}
				Array.Copy((Array)values, 0, data, dataLen, values.Length);
				dataLen += values.Length;
			}
		}

		/// <summary>
		/// Appends multiple values to the end of this array.
		/// </summary>
		/// <param name="values">the values to append</param>
		/// <param name="startpos">start offset in the array to be appended</param>
		/// <param name="len">byte count to be appended</param>
		public void Append(byte[] values, int startpos, int len) 
		{
			if (dataLen + len > data.Length)
			{
				throw new ArgumentOutOfRangeException("capacity exceeded");
			}
			// Length rises only after the copy succeeds, so a null values or a bad startpos or len
			// leaves Length as it was.
			Array.Copy((Array)values, startpos, data, dataLen, len);
			dataLen += len;
		}

		/// <summary>
		/// Returns a copy of the array that only contains the valid elements.
		/// </summary>
		/// <returns>a copy of the valid elements</returns>
		public byte[] GetData()
		{
			byte[] result = new byte[dataLen];
			Array.Copy((Array)data, 0, (Array)result, 0, dataLen);
			return result;
		}

		/// <summary>
		/// Returns the complete array (including valid and invalid elements).
		/// </summary>
		/// <returns>the array</returns>
		public byte[] GetBuffer()
		{
			// This is the live backing array, not a copy: its length is Capacity, and writes into
			// it change this buffer.
			return data;
		}

		/// <summary>
		/// Checks for equals. Useful for instance array lists.
		/// </summary>
		/// <param name="obj">the object to compare to</param>
		/// <returns>true if both are equal</returns>
		public override bool Equals(object obj) 
		{
			if (this == obj) return true;
			if (obj == null) return false;

			// obj must be of this object's runtime type or derived from it, so a byte[] with the
			// same bytes is not equal. Bytes past the valid length are not compared, so buffers of
			// different capacity can be equal.
			if (this.GetType().IsInstanceOfType(obj)) 
			{
				ByteBuffer other = (ByteBuffer)obj;
				if (other.Length != this.Length) return false;
				for (int i=0; i<dataLen; i++) 
				{
					if (data[i] != other.data[i]) return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Calculates the hash code. Useful for instance array lists.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Sums the valid bytes, so equal buffers always hash alike, though reordered contents
			// collide: 01 02 and 02 01 both give 3.
			int hash = 0;
			for (int i=0; i<dataLen; i++) 
			{
				hash += data[i];
			}
			return hash;
		}

		/// <summary>
		/// Returns the hex dump representation of the array.
		/// </summary>
		/// <returns></returns>
		public override String ToString() 
		{
			return Tools.HexString(GetData());
		}

		/// <summary>
		/// Compares to another byte array. Compares at first length then contents.
		/// </summary>
		/// <param name="data">the other array</param>
		/// <returns>-1 if shorter, 0 if equal, 1 if longer</returns>
		public int CompareTo(byte[] data) 
		{
			// Length decides first and only then unsigned byte values, so 09 09 sorts before 01 02
			// 03, and 01 FF sorts before 02 00. A null data throws NullReferenceException.
			if (this.dataLen == data.Length)
			{
				for (int i=0; i<dataLen; i++) 
				{
					if (this.data[i] != data[i]) 
					{
						// The bytes already differ here, so >= acts as >.
						if (this.data[i] >= data[i]) 
						{
							return 1;
						}
						return -1;
					}
				}
				return 0;
			}
			if (dataLen >= data.Length) 
			{
				return 1;
			}
			return -1;
		}

		/// <summary>
		/// Compares to another byte array. Compares at first length then contents.
		/// </summary>
		/// <param name="data">the other ByteBuffer</param>
		/// <returns>-1 if shorter, 0 if equal, 1 if longer</returns>
		public int CompareTo(ByteBuffer data) 
		{
			// Same ordering as the byte[] overload, reading the other buffer's array up to its
			// valid length.
			if (this.dataLen == data.dataLen)
			{
				for (int i=0; i<dataLen; i++) 
				{
					if (this.data[i] != data.data[i]) 
					{
						if (this.data[i] >= data.data[i]) 
						{
							return 1;
						}
						return -1;
					}
				}
				return 0;
			}
			if (dataLen >= data.dataLen) 
			{
				return 1;
			}
			return -1;
		}

		/// <summary>
		/// Clones the instance by cloning the array. 
		/// </summary>
		/// <returns></returns>
		public Object Clone() 
		{
			ByteBuffer clone = (ByteBuffer)MemberwiseClone();
			// MemberwiseClone copied dataLen and the array reference; cloning the array gives the
			// copy its own storage, so later writes to either buffer do not show in the other.
			clone.data = (byte[])data.Clone();
			return clone;
		}

		/// <summary>
		/// Compares to another byte array. Compares at first length then contents.
		/// </summary>
		/// <param name="obj">the other object</param>
		/// <returns>-1 if shorter, 0 if equal, 1 if longer</returns>
		public int CompareTo(Object obj) 
		{
			// A null obj matches neither type, so it throws ArgumentOutOfRangeException, like any
			// object that is neither a ByteBuffer nor a byte[].
			if (this.GetType().IsInstanceOfType(obj)) 
			{
				return CompareTo((ByteBuffer)obj);
			}
			else if (typeof(byte[]).IsInstanceOfType(obj)) 
			{
				return CompareTo((byte[])obj);
			}
			else
			{
				throw new ArgumentOutOfRangeException();
			}
		}
	}
}
