/*
 * Parses a card reply by splitting off the final two status bytes into sw1sw2 and keeping the rest
 * as data in a buffer. A position cursor drives sequential reads: each Fetch method reads at
 * position and advances it by the width read (1, 2, 3, 4, 8 or the given count), and Reset rewinds
 * to 0. No bounds are checked before reading. Equality and hashing use the data and the status
 * word but not the position.
 */
using System;
using BasicCard.GenericCards;

namespace BasicCard.ProcessorCards
{
	/// <summary> The class implements the response APDU as specified in Annex A4 of ISO 7816-4.
	/// </summary>
	/// <seealso cref="CommandApdu" />
	/// <remarks>
	/// The structure of the response data field DO is not specified in the ISO 7816-4 specification. 
	/// For T = 0, one exception is made to allow the transmission of up to 256 bytes of response data. 
	/// The specific structure of the response data field, if present, is defined for each inter-industry command 
	/// and can be defined for proprietary commands. However, the structure requirement is limited by the IFS for T = 1. 
	/// The mandatory response trailer (SW1 SW2) conveys the processing status. 
	/// </remarks>
	[CLSCompliant(true),Serializable]
    public class ResponseApdu : IApdu, ICloneable
    {
		/// <summary>APDU byte array.</summary>
		protected internal ByteBuffer apdu;

		/// <summary>Current position in byte array.</summary>
        protected internal int position; 

		/// <summary>SW1 SW2 short</summary>
        internal int sw1sw2;
        
		/// <summary>Indicates whether information about this APDU should be logged.</summary>
        private bool doNotLog = CommandApdu.DoNotLogGlobal;
        
		/// <summary>
		/// Constructs a new ResponseAPDU from a byte array containing the
		/// byte representation of the APDU. The last two bytes in the array
		/// must be the SW1 and SW2 status bytes.
		/// </summary>
		public ResponseApdu(byte[] response) 
		{
			this.apdu = new ByteBuffer(response);
			this.position = 0;

			int length = this.apdu.Length;            
            // Fewer than two bytes cannot hold the status word, so a CardException carrying
            // swResponseTooShort is thrown.
            if(length < 2)			
				throw new CardException(StatusWord.swResponseTooShort);

			// The mask turns the signed short into 0 to 0xFFFF; for example, status 0x9000 is
			// -28672 as a short and becomes 36864. The two status bytes are then cut off the
			// buffer, so Length and Data cover only the data.
			this.sw1sw2 = this.apdu.GetShort(length - 2) & 0xffff;

			// remove SW1 and SW2 bytes from data
			this.apdu.Length = length - 2;
		}

		/// <summary>
		/// Constructs a new ResponseAPDU from a subset of the byte array response.
		/// The last two bytes in the array
		/// must be the SW1 and SW2 status bytes.
		/// </summary>
		public ResponseApdu(byte[] response, int length) 
		{
			// Only the first length bytes of response are used; length is then taken from the
			// buffer.
			this.apdu = new ByteBuffer(response, 0, length);
			this.position = 0;
			length = this.apdu.Length;

			if(length < 2)			
				throw new CardException(StatusWord.swResponseTooShort);

			this.sw1sw2 = this.apdu.GetShort(length - 2) & 0xffff;

			// remove SW1 and SW2 bytes from data
			this.apdu.Length = length - 2;
		}

		/// <summary>
		/// Constructs a ResponseAPDU from another instance. 
		/// </summary>
		public ResponseApdu(ResponseApdu response) 
		{
			// The buffer object is shared with the source, not copied, while the position is
			// copied and then moves separately. doNotLog is not copied; it takes the global
			// default.
			this.apdu = response.apdu;
			this.position = response.position;
			this.sw1sw2 = response.sw1sw2;
		}

		/// <summary>
		/// Returns a copy of the SW1 byte value.
		/// </summary>
		public virtual int SW1
		{
			get
			{
				// For example, status 0x6A82 gives SW1 = 0x6A and SW2 = 0x82.
				return (this.sw1sw2 >> 8) & 0xff;
			}
		}

		/// <summary>
		/// Returns a copy of the SW2 byte value.
		/// </summary>
		public virtual int SW2
		{
			get
			{
				return this.sw1sw2 & 0xff;
			}
		}

		/// <summary>
		/// Returns a copy of the SW1 and SW2 short value.
		/// </summary>
		public virtual int SW1SW2
		{
			get
			{
				return this.sw1sw2;
			}
			set
			{
				// Replaces the status without touching the data, and without a range check.
				this.sw1sw2 = value;
			}
		}

        /// <summary>
        /// Gets or sets doNotLog value, this is read/write property. 
        /// Default value is taken from <see cref="CommandApdu.DoNotLogGlobal"/>.
        /// </summary>
        public bool DoNotLog
        {
            get
            {
                return doNotLog;
            }
            set
            {
                this.doNotLog = value;
            }
        }

		/// <summary>
		/// Returns the byte at the current position in the APDU, then increments
		/// the position. Used in parsing of the response data.
		/// </summary>
		public virtual byte FetchByte() 
		{
			// Returns the byte at the old position and leaves position one past it.
			return this.apdu[this.position++];
		}

		/// <summary>
		/// Returns next set of bytes starting at the current position in the APDU. The number of bytes fetched
		///  is of the given <c>length</c>, then it increments the position by the value of <c>length</c>. 
		/// </summary>
		public virtual byte[] FetchBytes(int length) 
		{
			byte[] res = this.apdu.GetBytes(this.position, length);
            // The position advances by length after the read, so the next fetch continues directly
            // after these bytes.
            this.position += length;
			return res;
		}

		/// <summary>
		/// Returns next two bytes starting at the current position in the APDU, then increments
		/// the position by two. 
		/// </summary>
		public virtual short FetchShort() 
		{
			short res = this.apdu.GetShort(this.position);
			this.position += 2;
			return res;
		}

		/// <summary>
		/// Returns the next three bytes starting at the current position in the APDU, then increments
		/// the position by three. 
		/// </summary>
		public virtual int Fetch24BitInteger() 
		{
			int res = this.apdu.Get24BitInt(this.position);
			this.position += 3;
			return res;
		}

		/// <summary>
		/// Returns the next four bytes starting at the current position in the APDU, then increments
		/// the position by four.
		/// </summary>
		public virtual int FetchInt() 
		{
			int res = this.apdu.GetInt(this.position);
			this.position += 4;
			return res;
		}

		/// <summary>
		/// Returns the next eight bytes starting at the current position in the APDU, then increments
		/// the position by eight.
		/// </summary>
		public virtual long FetchLong() 
		{
			long res = this.apdu.GetLong(this.position);
            this.position += 8;
			return res;
		}

		/// <summary>
		/// Resets the position for response data to be 0.
		/// </summary>
		public virtual void Reset() 
		{
			// Rewinds only the cursor; data and status are unchanged.
			this.position = 0;
		}

		/// <summary>
		/// Returns a copy of the indicated byte in the data part.
		/// </summary>
		public virtual byte this[int index] 
		{
			get
			{
				// The index counts from the start of the data and ignores position.
				return this.apdu[index];
			}
		}

		/// <summary>
		/// Returns the length of the response data, excluding SW1 and SW2.
		/// </summary>
		public virtual int Length
		{
			get
			{
				return this.apdu.Length;
			}
		}

		/// <summary>
		/// Returns a copy of the data bytes in the response APDU, excluding SW1 and SW2.
		/// </summary>
		public virtual byte[] Data
		{
			get
			{
				return this.apdu.GetData();
			}
		}

		/// <summary>
		/// Returns a shallow copy of this ResponseAPDU.
		/// </summary>
		public virtual object Clone() 
		{
			// The clone shares the buffer with the original, but its position moves separately.
			return this.MemberwiseClone();
		}

		/// <summary>
		/// Returns the hashcode of this ResponseAPDU.
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same two parts as Equals, so equal responses give equal hash codes.
			return this.apdu.GetHashCode() + this.sw1sw2;
		}

		/// <summary>
		/// Returns a string representation of the data.
		/// </summary>
		public override string ToString() 
		{
            string dataLog;
            ByteBuffer tmpbuffer;
            if(this.doNotLog)
            {
                // The data is hidden: an empty buffer receives only the status, and dataLog
                // reports the byte count.
                tmpbuffer = new ByteBuffer();
                dataLog = this.apdu.Length > 0 ? String.Format("Data[{0}] ", this.apdu.Length) : "";
            }
            else
            {
                // A clone is used so that appending the status below does not grow this response's
                // own buffer.
                tmpbuffer = (ByteBuffer)this.apdu.Clone();
                dataLog = "";
            }
            // The status word is added back at the end so the logged bytes look like the reply as
            // received.
            tmpbuffer.SetShort(tmpbuffer.Length, (short)this.sw1sw2);
			return "ResponseAPDU: " + dataLog + tmpbuffer.ToString();
		}

		/// <summary>
		/// Compares argument o to this object. Returns true if equal.
		/// </summary>
		/// <remarks>
		/// Two response APDUs are equal if their data part and their
		/// two status bytes are equal.
		/// </remarks>
		public override bool Equals (object obj)
		{
			if (this == obj) 
			{
				return true;
			}
			if (obj == null || !(obj is ResponseApdu)) 
			{
				return false;
			}
			// The position is not compared, so two responses read to different points can still be
			// equal.
			return 
                (
                this.sw1sw2 == ((ResponseApdu)obj).sw1sw2 &&
				this.apdu.Equals (((ResponseApdu)obj).apdu)
                );				
		}
    }
}
