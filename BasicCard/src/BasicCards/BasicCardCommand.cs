/*
 * Adds typed appends and two rules on top of command building. At most one variable-length string
 * may be appended, and it must come last: any later append throws CommsException. When LE was not
 * assigned, reading Data first fills in a default Le: disabled if there is no data, 0 after a
 * variable-length string, otherwise equal to Lc. Reset clears both the string flag and the
 * LE-assigned flag.
 */
using System;
using BasicCard.ProcessorCards;

namespace BasicCard.BasicCards
{
	/// <summary>
	/// BasicCardCommand extends the standard CommandAPDU for the processor card with 
	/// support of dynamic and fixed length basic types, see <see cref="BasicCard.ProcessorCards.CommandApdu"/>
	/// for more details.
	/// </summary>
	[CLSCompliant(true), Serializable]
	public class BasicCardCommand : CommandApdu
	{
	    /// <summary>
	    /// Set by AppendBasicString and checked by every later append.
	    /// </summary>
	    private bool isVariableLength = false;
		/// <summary>
		/// Set by any LE assignment, including DisableLE and SetDefaultLE itself. Because the base
		/// constructors assign LE through the overridden property, a newly constructed command
		/// already has this flag set, so the default Le is applied only after Reset clears it.
		/// </summary>
		private bool isLeSet = false;

		public BasicCardCommand() : base() {}
        public BasicCardCommand(byte CLA, byte INS) : base(CLA, INS) {}
		public BasicCardCommand(byte CLA, byte INS, byte P1, byte P2) : base(CLA, INS, P1, P2) {}

		/// <summary>
		/// Method appends ZCSmartCard BasicByte.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicByte(byte data)
		{
            this.CheckAppend(true);

			base.Append(data);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicUInteger, see <see cref="System.Int32"/>.
		/// </summary>
		/// <param name="data"></param>
        public override void Append24BitInteger(int data)
        {
            this.CheckAppend(true);

            base.Append24BitInteger(data);
        }

		/// <summary>
		/// Method appends ZCSmartCard BasicInteger.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicInteger(short data)
		{
            this.CheckAppend(true);

			base.Append(data);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicLong.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicLong(int data)
		{
            this.CheckAppend(true);

			base.Append(data);
		}

		/// <summary>
		/// Method appends ZCSmartCard Single.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicSingle(float data)
		{
			// BitConverter produces the machine's byte order; FetchBasicSingle reads it back the
			// same way.
			byte[] bytes = BitConverter.GetBytes(data);

			this.CheckAppend(true);

            base.Append(bytes);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicString.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicString(byte[] data)
		{
            // A second string is refused, because only one variable-length value can end the data.
            this.CheckAppend(false);

			base.Append(data);
            // The flag is set even for an empty array, which the base class does not append, so
            // later fixed appends still throw.
            isVariableLength = true;
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicString.
		/// </summary>
		/// <param name="data"></param>
		public void AppendBasicString(BasicCardString data)
		{
			this.AppendBasicString(data.Characters);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicStringN.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="N"></param>
		/// <param name="fillchar"></param>
		public virtual void AppendBasicStringN(int N, byte[] data, byte fillchar)
		{
            this.CheckAppend(true);

			// The value is always exactly N bytes: longer input is truncated, and shorter input is
			// padded with fillchar. For example, N = 5, data "AB" and fill 0x20 give A B 20 20 20.
			byte[] str = new byte[N];

			int length = str.Length < data.Length ? str.Length : data.Length;
			Array.Copy(data, 0, str, 0, length); 

			for (int i = length; i < str.Length; i++)
			{
				str[i] = fillchar;
			}

            base.Append(str);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicStringN.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="N"></param>
		public virtual void AppendBasicStringN(int N, byte[] data)
		{
			this.AppendBasicStringN(N, data, 0);
		}

		/// <summary>
		/// Method appends ZCSmartCard BasicStringN.
		/// </summary>
		/// <param name="data"></param>
		public virtual void AppendBasicStringN(BasicCardStringN data)
		{
			this.AppendBasicStringN(data.N, data.FilledCharacters, data.Fillchar);
		}

		/// <summary>
		/// Method automatically defines the length (le) for the apdu.
		/// </summary>
		public virtual void SetDefaultLE()
		{
			// An LE assigned explicitly, or one set by an earlier call here, is left alone.
			if(!isLeSet) 
			{
				int lc = this.ExtendedLC;

				// no need for le in such cases
				if(lc == 0) 
				{
					// With no data there is nothing to echo, so Le is left out.
					DisableLE();
					return;
				}

				// we expect variable length returned
				if (isVariableLength)
				{
					// Zero asks the card for whatever length it returns.
					LE = 0;
				}
				// we expect returned data with same length as the sent
				else 
				{
					// For example, 4 data bytes give LE = 4. An Lc above 255 without extended Le
					// makes the setter throw.
					LE = lc;
				}
			}
		}

		private void CheckAppend(bool fixedLength)
		{
			if (fixedLength && isVariableLength)
			{
                throw new CommsException("Cannot append fixed length data to variable length BasicCardCommand!");
			}
			else if (!fixedLength && isVariableLength)
			{
                throw new CommsException("Only one variable length parameter in last append is allowed for BasicCardCommand!");
			}
		}

		public override void Reset()
		{
			// base.Reset assigns LE through the overriding property, which sets isLeSet, so the
			// flags must be cleared after it.
			base.Reset ();
			this.isVariableLength = false;
			this.isLeSet = false;
		}

		public override byte[] Data
		{
			get
			{
				// Reading Data may change LE and marks it as set, so appends made after this read
				// no longer change the Le that was picked.
				SetDefaultLE();
				return base.Data;
			}
		}

		public override int LE
		{
			get
			{
				return base.LE;
			}
			set
			{
				base.LE = value;
				isLeSet = true;
			}
		}
	}
}
