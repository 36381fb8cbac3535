/*
 * Computes a 32-bit CRC one bit at a time, taking the least significant bit of each byte first.
 * The running remainder lives in one field, so several Update calls in a row give the same result
 * as one call over the joined data. The static Calculate methods run a fresh instance over the
 * given range and return its value.
 */
using System;

namespace BasicCard {
	[Serializable()]
	[CLSCompliant(true)]
	public class Crc32 {
		/// <summary>
		/// The running remainder starts at 0, the same value Reset sets.
		/// </summary>
		private uint val;

		/// <summary>
		/// Simple CRC helper class.
		/// </summary>
		public Crc32()
		{
		}

		/// <summary>
		/// Resets the CRC.
		/// </summary>
		public void Reset() 
		{
			val = 0x0;
		}

		private const uint cCrcPolynom = 0xa3000000;

		/// <summary>
		/// Updates the CRC with some data.
		/// </summary>
		/// <param name="data">the data to calculate the CRC for</param>
		/// <param name="startpos">the start position in the array</param>
		/// <param name="len">the data length</param>
		public void Update(byte[] data, int startpos, int len) 
		{
			while (len>0) 
			{
				byte d = data[startpos++];
				len--;
				for(int j=0;j<8;j++) 
				{
					// Compares the low bit of the remainder with the current data bit, and XORs
					// the shifted remainder with the constant when they differ. Starting from 0,
					// the byte 01 gives A3000000 after the first bit and 01460000 after all eight,
					// while zero bytes leave 0 unchanged.
					if(((val^d)&0x01)!=0) 
					{
						val >>= 1;
						val ^= cCrcPolynom;
					}
					else 
					{
						val >>= 1;
					}
					d = (byte)((d&0xff)>>1);
				}
			}
		}

		/// <summary>
		/// Updates the CRC with some data.
		/// </summary>
		/// <param name="data">the data to calculate the CRC for</param>
		public void Update(byte[] data) 
		{
			Update(data, 0, data.Length);
		}

		/// <summary>
		/// Updates the CRC with another byte.
		/// </summary>
		/// <param name="data">the byte to calculate the CRC for</param>
		public void Update(byte data) 
		{
			for(int j=0;j<8;j++) 
			{
				if(((val^data)&0x01)!=0) 
				{
					val >>= 1;
					val ^= cCrcPolynom;
				}
				else 
				{
					val >>= 1;
				}
				data = (byte)((data&0xff)>>1);
			}
		}


		/// <summary>
		/// Gets the calculated CRC.
		/// </summary>
		/// <value>the CRC value</value>
		public int CRC 
		{
			get 
			{
				// The cast keeps the bits, so remainders with the top bit set come out negative.
				return (int)val; 
			}
		}

		/// <summary>
		/// Calculates the CRC for the given data.
		/// </summary>
		/// <param name="data">the data to calculate the CRC for</param>
		/// <param name="startpos">the start position in the array</param>
		/// <param name="len">the data length</param>
		/// <returns>the calculated CRC value</returns>
		public static int Calculate(byte[] data, int startpos, int len) 
		{
			Crc32 crc = new Crc32();
			crc.Update(data, startpos, len);
			return crc.CRC;
		}

		/// <summary>
		/// Calculates the CRC for the given data.
		/// </summary>
		/// <param name="data">the data to calculate the CRC for</param>
		/// <returns>the calculated CRC value</returns>
		public static int Calculate(byte[] data) 
		{
			return Calculate(data, 0, data.Length);
		}
	}
}
