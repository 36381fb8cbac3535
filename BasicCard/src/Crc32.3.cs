using System;

namespace BasicCard {
 
    /// <summary>
    /// <para>A 32 bit CRC calculator.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public class Crc32 {
	
        /// <summary>
        /// <para>Default constructor.</para>
        /// </summary>
        public Crc32()
        {
        }

        /// <summary>
        /// <para>Reset the object state to that of a newly created object.</para>
        /// </summary>
        public void Reset() {
            // Zero is the initial register value. There is no final XOR, so CRC is the raw
            // register.
            val = 0;
        }

        /// <summary>
        /// <para>Update the internal CRC value by including additional data.</para>
        /// <param name="data">array of bytes to include.</param>
        /// <param name="startpos">offset in array from which to start adding.</param>
        /// <param name="len">length of the array to add.</param>
        /// </summary>
        public void Update(byte[] data, int startpos, int len) {
            // LSB-first bitwise CRC: each input bit is compared with the register's low bit, and
            // on a mismatch the shifted register is XORed with the polynomial constant. The loop
            // is over startpos to startpos+len, and len zero or less changes nothing.
            while (len > 0) {
                byte value = data[startpos++];
                len--;
                for (int i=0; i<8; i++) {
                    if (((val ^ value) & 1) != 0) {
                        val >>= 1;
                        val ^= 0xA3000000;
                    } else {
                        val >>= 1;
                    }
                    // The & 0xFF is a no-op on a byte. The shift feeds the next higher input bit
                    // into position 0.
                    value = (byte)((value & 0xFF) >> 1);
                }
            }
        }

        /// <summary>
        /// <para>Update the internal CRC value by including additional data.</para>
        /// <param name="data">array of bytes to include.</param>
        /// </summary>
        public void Update(byte[] data) {
			// A null array throws NullReferenceException here.
			Update(data, 0, data.Length);
        }

        /// <summary>
        /// <para>Update the internal CRC value by including additional data.</para>
        /// <param name="data">byte to include.</param>
        /// </summary>
        public void Update(byte data) {
			// The same bit loop as the array overload, so feeding bytes one at a time gives the
			// same CRC as one array call.
			for (int i=0; i<8; i++) {
				if (((val ^ data) & 1) != 0) {
					val >>= 1;
					val ^= 0xA3000000;
				} else {
					val >>= 1;
				}
				data = (byte)((data & 0xFF) >> 1);
			}
        }
	
		/// <summary>
		/// <para>Returns the CRC as an int value.</para>
		/// </summary>
		public int CRC {
			// The uint bits are reinterpreted, so values with the top bit set come out negative.
			get { return (int)val; }
		}
	
        /// <summary>
        /// <para>Returns the CRC of an array of data.</para>
        /// <param name="data">array of bytes to include.</param>
        /// <param name="startpos">offset in array from which to start adding.</param>
        /// <param name="len">length of the array to add.</param>
        /// </summary>
		public static int Calculate(byte[] data, int startpos, int len) {
			// A new instance starts from zero, so the result does not depend on any other
			// calculator's state.
			Crc32 calc = new Crc32();
			calc.Update(data, startpos, len);
			return calc.CRC;
		}

        /// <summary>
        /// <para>Returns the CRC of an array of data.</para>
        /// <param name="data">array of bytes to include.</param>
        /// </summary>
		public static int Calculate(byte[] data) {
			return Calculate(data, 0, data.Length);
		}

        private uint        val;
    }
}
