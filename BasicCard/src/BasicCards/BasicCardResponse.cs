/*
 * Reads typed values from a reply's data one after another. Before each fixed-width read it checks
 * that enough bytes remain and throws CardException with swResponseTooShort if not. It is built
 * from an existing response whose data buffer it shares, with its own position reset to 0. It also
 * classifies status words: 0x9000 and any 0x61xx count as success.
 */
using System;
using BasicCard.GenericCards;
using BasicCard.ProcessorCards;


namespace BasicCard.BasicCards
{
    /// <summary>
	/// BasicCardResponse handles reading of basic types.
	/// </summary>
	/// <remarks>
	/// The offset points to the begining of the response data field, not to the begining of the response byte array.
	/// </remarks>
	[CLSCompliant(true), Serializable]
	public class BasicCardResponse : ResponseApdu
	{
		public BasicCardResponse(ResponseApdu response) : base(response) 
		{
			// The copy constructor takes the source's position, so the cursor is rewound to read
			// from the start of the data.
			Reset();
		}
	
		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicByte data type. 
		/// </summary>
		/// <returns></returns>
		public virtual byte FetchBasicByte()
		{
			if(apdu.Length <= this.position)		
				throw new CardException(StatusWord.swResponseTooShort);
			return this.FetchByte();
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicInteger data type.
		/// </summary>
		/// <returns></returns>
		public virtual short FetchBasicInteger()
		{
			// Two bytes must remain. For example, with 5 data bytes and position 4 the test 5 <= 5
			// holds and it throws.
			if(apdu.Length <= this.position + 1)		
				throw new CardException(StatusWord.swResponseTooShort);
			return this.FetchShort();
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicUInteger data type.
		/// </summary>
		/// <returns></returns>
		public override int Fetch24BitInteger()
		{
			if(apdu.Length <= this.position + 2)		
				throw new CardException(StatusWord.swResponseTooShort);
			return base.Fetch24BitInteger ();
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicLong data type.
		/// </summary>
		/// <returns></returns>
		public int FetchBasicLong()
		{
			if(apdu.Length <= this.position + 3)		
				throw new CardException(StatusWord.swResponseTooShort);
			return this.FetchInt();
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicSingle data type.
		/// </summary>
		/// <returns></returns>
		public float FetchBasicSingle()
		{	
			if(apdu.Length <= this.position + 3)		
				throw new CardException(StatusWord.swResponseTooShort);
			byte[] data = FetchBytes(4);
			// BitConverter uses the machine's byte order, the same as AppendBasicSingle uses when
			// writing.
			return BitConverter.ToSingle(data, 0);
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicStringN data type.
		/// </summary>
		/// <param name="N">N lenght of the BasicStringN.</param>
		/// <returns>return BasicStringN object</returns>
		public BasicCardStringN FetchBasicStringN(int N)
		{
			// N bytes must remain. For example, N = 3 at position 2 with 4 data bytes gives 4 <=
			// 4, so it throws.
			if(apdu.Length <= this.position + N - 1)		
				throw new CardException(StatusWord.swResponseTooShort);
			byte[] data = FetchBytes(N);
			return new BasicCardStringN(N, data);
		}

		/// <summary>
		/// Method provides fetching of ZCSmartCard BasicString data type.
		/// </summary>
		/// <returns>return BasicString object</returns>
		public BasicCardString FetchBasicString()
		{
			// Takes every remaining byte, which may be none, and leaves the position at the end.
			byte[] data = FetchBytes(apdu.Length - this.position); // till the end
			return new BasicCardString(data);
		}

		/// <summary>
		/// Method checks returned status.
		/// </summary>
		/// <exception cref="CardException"> when returned status is not succesfull
		/// </exception>
		public void CheckSW1SW2()
		{
			if (this.sw1sw2 == 0x9000)             
				return;
			// An SW1 of 0x61 signals that more response data is available, and is treated as
			// success.
			int sw1 = this.sw1sw2 & 0xff00;
			if (sw1 == 0x6100)
				return;
			// Any status other than 0x9000 or 0x61xx is thrown, cast to StatusWord even if the
			// enum does not name that value.
			throw new CardException((StatusWord)this.sw1sw2); 
		}

		/// <summary>
		/// Method checks returned status, see ISO7816 specification.
		/// </summary>
		public static bool IsSW1SW2Ok (int sw1sw2)
		{
			if (sw1sw2 == 0x9000)            
				return true;      
                 
			// Masking keeps only SW1; for example, 0x6110 becomes 0x6100 and counts as success.
			int sw1 = sw1sw2 & 0xff00;
			if (sw1 == 0x6100)
				return true;

			return false;
		}

		/// <summary>
		/// Method checks returned status, see ISO7816 specification.
		/// </summary>
        public static bool IsSW1SW2Ok (StatusWord sw1sw2)
		{
			return BasicCardResponse.IsSW1SW2Ok((int)sw1sw2);
		}
	}
}
