/*
 * Builds and parses a card command as a growing buffer that holds the header bytes CLA, INS, P1,
 * P2, then the Lc field and the data. The expected response length Le is kept in a separate field
 * and only written out when Data assembles the full byte array. The first append adds a zeroed Lc
 * placeholder (one byte, or three with extended Lc), and every append rewrites Lc to the number of
 * bytes past the header and Lc. The Lc mode must be chosen while no data is present. The Le mode
 * must be set before LE is assigned, because the range check uses the mode in force at that
 * moment. An LE of -1 means Le is left out, and the byte-array constructor maps each accepted
 * layout back to these fields or throws ArgumentException.
 */
using System;

namespace BasicCard.ProcessorCards
{
    /// <summary>  The class implements a command APDU as defined in Annex A4 of ISO 7816-4.
    /// <para>
    ///  An APDU is always an atomic unit of information. APDUs are allowed to have a maximum size of 64K bytes.
    /// Case 1, Case 2 short, Case 3 short and Case 4 short APDUs are required to be supported by SCMs and can be
    /// used for all cards. When using T=0 only those cases must be used for data bigger than 255 bytes, which can
    /// be handled by the GET RESPONSE command response data chunking feature.
    /// </para>
    /// <para>
    /// Extended length fields for LC and LE are supported via <c>UseExtendedLC</c>, <c>UseExtendedLE</c>
    /// and <c>UseExtendedLength</c>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// Class APDU
    /// The CLA byte shall give an indication of the APDU structure on the interface.
    /// Two mutually exclusive classes of structure are defined in this part of ISO/IEC 7816:
    /// inter-industry APDUs and APDUs complying with other standards.
    /// The CLA byte is based on the following encoding:
    /// b8,b7: 00 = Inter-industry class
    /// b8,b7: 01 = Inter-industry class
    /// b8,b7: 10 = Proprietary class
    /// b8,b7: 11 = Reserved for future use
    /// b6: Encodes secure messaging
    /// b6=0 = No secure indication
    /// b6=1 = Secure messaging
    /// </para>
    /// <para>
    /// Instruction Code
    /// The value FF is invalid for the INS byte.
    /// </para>
    /// <para>
    /// Coding Conventions
    /// Each P1 and each P2 byte is considered as one single parameter, and not as two
    /// independent half-byte parameters.
    /// </para>
    /// </remarks>
    [CLSCompliant(true), Serializable]
    public class CommandApdu : IApdu, ICloneable
    {
		/// <summary>
		/// Each instance copies the global logging flag when it is constructed; changing
		/// DoNotLogGlobal later does not affect instances that already exist.
		/// </summary>
		private bool doNotLog = doNotLogGlobal;
        
		/**
		 * Initial capacity of the APDU buffer.
		 */
		private const int CAPACITY = 8197;

		/**
		 * Constant which indicates that Le shall not be present in the
		 * concatenated APDU.
		 * It is suggested to use always CommandApdu.LeDisabled
		 * for using the enumeration instead of value -1 to avoid errors.
		 */
		public const int LeDisabled= -1;

		/**
		 * Expected length of response data.
		 */
		private int le;

		/**
		 * APDU bytes.
		 */
		private ByteBuffer apdu;
        
		/// <summary>
		/// Decides whether Lc takes one byte at index 4 or three bytes at indexes 4 to 6, where the
		/// first is zero; every data offset in the class depends on it.
		/// </summary>
		private bool useExtendedLC = false;
		/// <summary>
		/// Decides whether Le is written as one byte or in the two- or three-byte extended form
		/// chosen by LeLength.
		/// </summary>
		private bool useExtendedLE = false;

		/// <summary>
		/// True by default, so ToString shows only the length of the data, not its bytes.
		/// </summary>
		private static bool doNotLogGlobal = true;

		/**
		 * Constructs a new command APDU with CLA, INS, P1 and P2 set to 0.
		 * The length field Le is set to 0.
		 */
		public CommandApdu() : this(0, 0, 0, 0)
		{
		}

		/// <summary>
		/// Unlike the other constructors, this one appends no header bytes; it writes index 3 and
		/// leaves Le present with value 0.
		/// </summary>
		public CommandApdu(int capacity) 
		{     
			apdu = new ByteBuffer(capacity);        
			apdu[3] = 0;		
			LE = 0; 
		}

		/**
		 * Constructs a new command APDU from the specified values.
		 * P1 and P2 are set to 0, the length field Le is set to 0.
		 *
		 * @param CLA (class) value
		 * @param INS (instruction) value
		 */
		public CommandApdu(byte CLA, byte INS) : this(CLA, INS, 0, 0)
		{
		}

		/**
		 * Constructs a new command APDU from the specified values.
		 * The length field Le is set to 0.
		 *
		 * @param CLA (class) value
		 * @param INS (instruction) value
		 * @param P1 (parameter 1) value
		 * @param P2 (parameter 2) value
		 */
		public CommandApdu(byte CLA, byte INS, byte P1, byte P2) 
		{
			// The header is appended in the order CLA, INS, P1, P2, so that indexes 0 to 3 match
			// the CLA, INS, P1 and P2 properties.
			this.apdu = new ByteBuffer(CAPACITY);
			apdu.Append(CLA);
			apdu.Append(INS);
			apdu.Append(P1);
			apdu.Append(P2);            
			// Le is present with value 0 by default, so Data ends with a zero Le byte unless
			// DisableLE is called.
			LE = 0;
		}

		/**
		 * Constructs a command APDU from its byte representation.
		 * <p>
		 * For ISO 7816 compliant APDUs, the byte array must be one of the following:
		 *
		 * <ol>
		 * <li> <code>CLA | INS | P1 | P2</code>
		 * <li> <code>CLA | INS | P1 | P2 | Le</code>
		 * <li> <code>CLA | INS | P1 | P2 | 0 | ExLe</code>
		 * <li> <code>CLA | INS | P1 | P2 | Lc | DataField</code>
		 * <li> <code>CLA | INS | P1 | P2 | Lc | DataField | Le</code>
		 * <li> <code>CLA | INS | P1 | P2 | Lc | DataField | 0 | ExLe</code>
		 * <li> <code>CLA | INS | P1 | P2 | 0 | ExLc | DataField</code>
		 * <li> <code>CLA | INS | P1 | P2 | 0 | ExLc | DataField | Le</code>
		 * <li> <code>CLA | INS | P1 | P2 | 0 | ExLc | DataField | ExLe</code>
		 * </ol>
		 * 
		 *
		 * @param apduBytes the byte array containing the APDU.
		 * 
		 * @exception  ArgumentException If the byte representation is invalid.
		 */
		public CommandApdu(byte[] apdubytes)
		{
			// Anything shorter than four bytes cannot hold the header.
			if (apdubytes == null
				|| apdubytes.Length < 4) 
			{
				throw new ArgumentException ("apdubytes", "Invalid APDU bytes. This is not a valid APDU.");
			}	
			// Header only: no Lc, no data and no Le.
			if (apdubytes.Length == 4) {
				apdu = new ByteBuffer(apdubytes, 0, 4);
				DisableLE();
				return;
			} 
			// Exactly one byte after the header is a short Le; the value 0 is stored as 0, not as
			// 256.
			if (apdubytes.Length == 5) 
			{				
				apdu = new ByteBuffer(apdubytes, 0, 4);
				LE = apdubytes[4];
				return;
			}

			int offset = 0;
		
			// A zero where Lc or Le would be marks an extended length field.
			if (apdubytes[4] == 0) 
			{
				// Seven bytes means a zero followed by a two-byte Le and no data. For example,
				// trailing bytes 00 01 00 give LE = 256.
				if (apdubytes.Length == 7) 
				{					
					apdu = new ByteBuffer(apdubytes, 0, 4);
					// Extended mode has to be on before LE is assigned, because the setter would
					// reject values above 255.
					UseExtendedLE = true;
					
					// first byte is 0x00 for extended Le
					LE = apdubytes[4];
					LE = (apdubytes[5] << 8) + apdubytes[6];

					return;
				}
				// A zero followed by a single byte fits neither the extended Lc layout nor the
				// extended Le layout.
				if (apdubytes.Length == 6)
				{
					throw new ArgumentException("apdubytes", "Invalid APDU bytes. This is not a valid APDU.");
				}
				
				// The backing field is set directly because the buffer does not exist yet, and the
				// property setter reads apdu.Length.
				useExtendedLC = true;
                // Extended Lc is the data length. For example, bytes 01 00 at indexes 5 and 6 mean
                // 256 data bytes after the seven header and Lc bytes.
                offset = ((apdubytes[5] << 8) + apdubytes[6]);
				
				apdu = new ByteBuffer(apdubytes, 0, 7+ offset);
				// The index of the first byte after the data.
				int i = 7 + offset;
				// No bytes remain, so Le is absent.
				if (i >= apdubytes.Length) {                    
					DisableLE();
					return;
				}
				// One trailing byte is a short Le, even though Lc is extended.
				if (i == apdubytes.Length - 1) {					
					LE = apdubytes[i] & 255;
					return;
				}
				
				// Two trailing bytes are an extended Le without a leading zero, because the
				// extended Lc already signals extended lengths; this mirrors LeLength returning 2
				// when Lc is extended and data is present.
				if (i == apdubytes.Length - 2) 
				{
                    UseExtendedLE = true;					
					LE = ((apdubytes[i] & 255) << 8)	+ (apdubytes[i + 1] & 255);
					return;
				}
				
				// Any other count of trailing bytes after extended Lc data is rejected.
				throw new ArgumentException("apdubytes", "Invalid APDU bytes. This is not a valid APDU.");
			}
			
			// Byte 4 is nonzero here, so it is a short Lc from 1 to 255 giving the data length.
			offset = apdubytes[4] & 255; 
			apdu = new ByteBuffer(apdubytes, 0, 5 + offset);


			int idx = 5 + offset;
			if (idx >= apdubytes.Length) 
			{
				DisableLE();
				return;
			}
			
			// One trailing byte is a short Le.
			if (idx == apdubytes.Length - 1) 
			{				
				LE = apdubytes[idx] & 255;
				return;
			}
			
			// Three trailing bytes must be a zero followed by a two-byte Le. For example, 00 02 00
			// gives LE = 512.
			if (idx == apdubytes.Length - 3) 
			{
				if (apdubytes[idx] != 0) 
				{
					throw new ArgumentException("apdubytes", "Invalid APDU bytes. This is not a valid APDU.");
				}                          
				UseExtendedLE = true;
				LE = ((apdubytes[idx + 1] & 255) << 8) + (apdubytes[idx + 2] & 255);
				return;
			}
			
			// Two trailing bytes, or more than three, match no layout after short Lc data.
			throw new ArgumentException("apdubytes", "Invalid APDU bytes. This is not a valid APDU.");
		}

		/// <summary>
		/// Adds the zeroed Lc bytes only while the buffer holds just the header. After the first
		/// append the buffer length is always 4 + LcLength + data length, which SetLC relies on.
		/// </summary>
		private void CheckAppendLC()
		{
			// if data not yet appended append length field and 0 lc.
			if (apdu.Length <= 4)
			{
				// if extended length					
				for (int i = 0; i < LcLength; i++)                
					apdu.Append((byte)0);                
			}
		}

		
		/**
		 * Appends one single byte to the command APDU.
		 * @param value the byte value to append.
		 */
		public virtual void Append(byte value)
		{			
			// Must run before the byte is added so the data lands after the Lc placeholder. If the
			// new length exceeds the Lc range, SetLC throws after the byte is already in the
			// buffer.
			CheckAppendLC();
			apdu.Append(value);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends an array of bytes to the command APDU.
		 * @param value the array of values.
		 */
		public virtual void Append(byte[] values, int startpos, int len)
		{
			// Even a zero-length range adds the Lc placeholder, with Lc set to 0.
			CheckAppendLC();
			apdu.Append(values, startpos, len);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends an array of bytes to the command APDU.
		 * @param value the array of values.
		 */
		public virtual void Append(byte[] values)
		{
			// A null or empty array returns before the Lc placeholder is added, so a command with
			// no data stays header-only.
			if (values == null || values.Length == 0)
				return;
			CheckAppendLC();
			apdu.Append(values);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends two bytes to the command APDU.
		 * @param value the short to append.
		 */
		public virtual void Append(short value)
		{
			CheckAppendLC();
			// Writes the two bytes at the current end index, after the Lc placeholder.
			apdu.SetShort(apdu.Length, value);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends three bytes to the command APDU.
		 * @param value the 3-byte-int to append.
		 */
		public virtual void Append24BitInteger(int value)
		{
			CheckAppendLC();
			apdu.Set24BitInt(apdu.Length, value);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends four bytes to the command APDU.
		 * @param value the int to append.
		 */
		public virtual void Append(int value)
		{
			CheckAppendLC();
			apdu.SetInt(apdu.Length, value);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		/**
		 * Appends eight bytes to the command APDU.
		 * @param value the long to append.
		 */
		public virtual void Append(long value)
		{
			CheckAppendLC();
			apdu.SetLong(apdu.Length, value);
			// set new Lc.
			SetLC(apdu.Length - 4 - LcLength);
		}

		public bool UseExtendedLC 
		{
			set 
			{
				// Only a real change is checked. Once any byte follows the header, even just the
				// Lc placeholder, the layout cannot be switched because every offset would shift.
				if (useExtendedLC != value)
				{
					if (apdu.Length > 4)
						throw new InvalidOperationException("Cannot change LC usage when APDU contains data.");
					useExtendedLC = value;
				}
			}
            get
            {
                return useExtendedLC;
            }
		}
  
		public bool UseExtendedLE 
		{
            get
            {
                return useExtendedLE;
            }
            set
            {
                // No check here; LE's range is tested only when LE is assigned, against whichever
                // mode is set at that moment.
                useExtendedLE = value;
            }
		}

		public bool UseExtendedLength 
		{
			set 
			{
				// Lc is switched first, so if data is present this throws before the Le mode
				// changes.
				UseExtendedLC = value;
				UseExtendedLE = value;
			}
		}
		
		/**
		 * CLAss of apdu command. Must not be 0xFF and bits 2,1 of INStruction must be 0
		 * @param value byte value
		 */
		public virtual byte CLA
		{
			get 
			{
				return apdu[0];
			}
			set 
			{
				apdu[0] = value;
			}
		}

		/**
		 * INStruction of the apdu command. Must not be 0xFF. The two low significance bits (2,1) must be 0.
		 * @param value byte value
		 */
		public virtual byte INS
		{
			get 
			{
				return apdu[1];
			}
			set 
			{
				apdu[1] = value;
			}
		}

		/**
		 * Parameter field P1 of the apdu command. 
		 * @param value byte value
		 */
		public virtual byte P1
		{
			get 
			{
				return apdu[2];
			}
			set 
			{
				apdu[2] = value;
			}
		}

		/**
		 * Parameter field P2 of the apdu command. 
		 * @param value byte value
		 */
		public virtual byte P2
		{
			get 
			{
				return apdu[3];
			}
			set 
			{
				apdu[3] = value;
			}
		}

		/**
		 * Parameter fields P1 and P2 of the apdu command. Value of (P1 &lt;&lt; 8)|P2
		 * @param value short value
		 */
		public virtual short P1P2
		{
			set 
			{
				apdu.SetShort(2, value);
			}
			get 
			{
				return apdu.GetShort(2);
			}
		}

		/**
		 * Length field Lc of the apdu command. Length of the data field if present.
		 * The Lc gives a maximum value of 255 for non extended apdu.
		 * @exception OverflowException if expanded length is needed.
		 */
		public virtual byte LC
		{
			get 
			{
				// No Lc field means no data, which reports 0.
				if (apdu.Length <= 4)
				{
					return 0;
				}	
				if (useExtendedLC)
				{
					// An extended Lc is stored as 00, high byte, low byte. Only lengths up to 255
					// fit in a byte; for example, 300 data bytes put 0x01 at index 5 and this
					// throws.
					if (apdu[5] == 0)
					{
						return apdu[6];
					}
					throw new OverflowException("LC to big to return as byte. Use ExtendedLC property instead of LC property.");
				}
				return apdu[4];
			}
		}

		/**
		 * Length field Lc of the apdu command. Length of the data field if present.
		 */
		public virtual int ExtendedLC
		{
			get 
			{
				if (apdu.Length <= 4)
				{
					return 0;
				}	
				if (useExtendedLC)
				{
					// For example, 01 2C at indexes 5 and 6 gives 300.
					return (apdu[5] << 8) + apdu[6];
				}
				return apdu[4];
			}
		}

		/**
		 * Bytes of the length field Lc of the apdu command; empty if no data is present.
		 */
		public virtual byte[] LcField
		{			
			get 
			{
				// With no data this is empty, so ToString shows no Lc.
				if (ExtendedLC == 0)
				{
					return new byte[]{};
				}	
				return apdu.GetBytes(4, LcLength);
			}
		}

		protected internal virtual void SetLC(int val)
		{
			if (useExtendedLC)
			{						                
				// The extended range is 0 to 65535 and the short range is 0 to 255; a value
				// outside it throws without changing the field.
				if (val < 0 || val > 65535)
				{					
					throw new ArgumentOutOfRangeException("val", "Apdu data length (LC) must be less than 65535.");
				}
				// The leading zero at index 4 marks the Lc as extended.
				apdu[4] = 0;
				apdu[5] = (byte)((val >> 8) & 255);
				apdu[6] = (byte)(val & 255);
				return;
			}

			if (val < 0 || val > 255)
			{					
				throw new ArgumentOutOfRangeException("val", "Apdu data length (LC) must be less than 255.");
			}
			apdu[4] = (byte)val;        
		}
		
		private int LcLength 
		{
			get 
			{
				if (useExtendedLC) 
					return 3;
				return 1;
			}
		}

		/// <summary>
		/// Short Le takes one byte. Extended Le takes three bytes (00, high, low) when there is no
		/// extended Lc, or when extended Lc is set but there is no data. It takes two bytes when an
		/// extended Lc with data already carries the leading zero.
		/// </summary>
		private int LeLength 
		{
			get 
			{
				if (useExtendedLE) 
				{
					if (useExtendedLC) 
					{
						if (ExtendedLC == 0)
							return 3;
						return 2;
					}
					return 3;
				}
				return 1;
			}
		}
        
		/**
		 * Length field Le of the apdu command. Length of the expected response data.
		 * For non-extended apdus the maximum value is 255.
		 * @exception ArgumentOutOfRangeException if the value is not in range.
		 */
		public virtual int LE
		{
			get 
			{
				return le;
			}
			set 
			{
				// -1 (LeDisabled) skips the range check; every other value is checked against the
				// Le mode in force when it is assigned.
				if (value != -1) 
				{ 										
					if (useExtendedLE) 
					{
						if (value < 0 || value > 65535) 
						{
							throw new ArgumentOutOfRangeException("value", "Apdu expected length (LE) must be less than 65535.");
						}
					}
					else
					{
						if (value < 0 || value > 255) 
						{
							throw new ArgumentOutOfRangeException("value", "Apdu expected length (LE) must be less than 255.");
						}											
					}
				}
				le = value;
			}
		}

		/**
		 * Returns the length field Le of the apdu command.
		 */
		public virtual byte[] LeField
		{			
			get 
			{
				if (IsLEDisabled)
					return new byte[]{};
				byte[] bytes = new byte[LeLength];
				// In the three-byte form this zero is kept as the marker. In the two-byte form it
				// is overwritten by the high byte below; for example, LE 0x0100 in three-byte form
				// gives 00 01 00.
				bytes[0] = 0; // changed later if extended le
				
				if (bytes.Length >= 2) 
					bytes[bytes.Length - 2] = (byte)(LE >> 8);				
				bytes[bytes.Length - 1] = (byte)LE;
				return bytes;
			}
		}

		/**
		 *  Indicates whether use of LE value is disabled.
		 */
		public bool IsLEDisabled 
		{
			get 
			{
				return LE == LeDisabled;
			}
		}

		/** 
		 * Resets data of the apdu command.
		 */
		public virtual void Reset()
		{
			// Cuts the buffer back to the header, dropping Lc and data; the Lc mode stays, so the
			// next append adds the placeholder again. Le becomes present with value 0, and the Le
			// mode is kept.
			apdu.Length = 4;
			// set Le to 0
			LE = 0;
		}
		
		/**
		 *  Disables use of LE value. This is the same as setting LE to the "LeDisabled" constant.
		 */
		public virtual void DisableLE() 
		{
			// The stored -1 is what IsLEDisabled, Length and Data test for.
			LE = LeDisabled;
		}

		public bool DoNotLog 
		{			
			get 
			{
				return doNotLog;
			}
			set 
			{
				doNotLog = value;
			}
		}
		
		/**
		 *  Get or sets global log status.
		 */
		public static bool DoNotLogGlobal {
			set {
				doNotLogGlobal = value;
			}
			get {
				return doNotLogGlobal;
			}
		}
		
		// <summary>Copy the data to an array. Faster than using append !</summary>
		public void CopyIData(byte [] dest, int destpos) 
		{		  
			// Data starts right after the Lc bytes; dest must have room for ExtendedLC bytes
			// starting at destpos.
			int edl = ExtendedLC;
			if (edl != 0) 
			{				
				Array.Copy(apdu.GetBuffer(), 4 + LcLength, dest, destpos, edl);
			}				
		}

		/**
		 * Returns the value of the byte at the specified position.
		 * @exception ArgumentOutOfRangeException if index >= length.
		 */
		public virtual byte this[int index]
		{
			get 
			{
				// Indexes inside the buffer are read directly. Indexes covering the Le bytes build
				// the full Data array and read from it, so the value matches what would be sent.
				if (index < apdu.Length) 				
					return apdu[index];				
				else  if (!IsLEDisabled && index < apdu.Length + LeLength) 
				{
					byte[] bytes = Data;					
					return bytes[index];
				}
				else
				{
					throw new ArgumentOutOfRangeException("APDU byte " + index + " out of range");
				}
			}		
		}

		/**
		 * Returns the total length of the apdu command (including Lc, Data and Le, if present.
		 */
		public virtual int Length
		{
			get 
			{
				// The buffer holds the header, Lc and data; the Le bytes are added only when Le is
				// present.
				int length  = apdu.Length; 
				if (!this.IsLEDisabled)
					length += LeLength;				
				return length;
			}
		}

		/**
		 * Returns all bytes of the apdu command including Lc, Data and Le, if present.
		 * Ready to be sent to the
		 * card. Does not include PTS or CRC or similar
		 * transport specific fields.
		 */
		public virtual byte[] Data 
		{
			get 
			{
				int datalen;
				// datalen is the length of the header, Lc and data, which is the offset at which
				// the Le bytes are written.
				int len = datalen = apdu.Length;
				bool disabledLe = IsLEDisabled;
				if (!disabledLe)
					len += LeLength;
			
				byte[] bytes = new byte[len];
				Array.Copy(apdu.GetBuffer(), 0, bytes, 0, datalen);
				if (!disabledLe)
				{
					// The Le bytes follow LeLength. For example, LE 0x0100 in the three-byte form
					// appends 00 01 00, and in the two-byte form appends 01 00.
					switch (LeLength)
					{
						case 1:
							bytes[datalen] = (byte)(le & 255); 
							break;
						case 2:
							bytes[datalen++] = (byte)((le >> 8) & 255);
							bytes[datalen] = (byte)(le & 255);
							break;
						case 3:
							bytes[datalen++] = 0;
							bytes[datalen++] = (byte)((le >> 8) & 255);
							bytes[datalen] = (byte)(le & 255);
							break;
					}
				}
                        
				return bytes;
			}
		}

		/**
		 * Returns the input data.
		 */
		public virtual byte[] IData 
		{
			get 
			{
				// The array is sized from Lc, so it holds exactly the data bytes, or nothing when
				// no data is present.
				byte[] bytes = new byte[ExtendedLC];
				CopyIData(bytes, 0);
				return bytes;
			}
		}

		/**
		 * Returns a CommandAPDU with a clone of the current instances apdu.
		 */
		public object Clone() 
		{
			// MemberwiseClone would leave both objects sharing one buffer; giving the clone its
			// own buffer keeps later appends to either one separate.
			CommandApdu apdu = (CommandApdu)MemberwiseClone();
			apdu.apdu = (ByteBuffer)this.apdu.Clone();
			return apdu;
		}

		/**
		 * Returns the hashcode of this CommandAPDU.
		 */
		public override int GetHashCode()
		{
			// Uses two of the parts Equals compares, so equal commands give equal hash codes.
			return apdu.GetHashCode() + LE;
		}

		/**
		 * Returns a string representation of the apdu command
		 */
		public override string ToString() 
		{
			if (doNotLog)
			{
				ByteBuffer buffertmp = new ByteBuffer(10);
				// This reads the virtual Data property, so in a subclass whose Data has side
				// effects, logging can trigger them.
				buffertmp.Append(Data, 0, 4);
				buffertmp.Append(LcField);
				ByteBuffer leBuffer = new ByteBuffer(LeField);
				int extendedLC = ExtendedLC;
				// For example, three data bytes show as " Data[3] " between the Lc and Le bytes,
				// instead of the data bytes themselves.
				string dataLog = extendedLC > 0 ? string.Format(" Data[{0}] ", extendedLC) : " ";
				return "CommandAPDU: " + buffertmp.ToString() + dataLog + leBuffer.ToString();
			}
			else 
			{
				return "CommandAPDU: " + new ByteBuffer(Data).ToString();
			}
		}

		/**
		 * Compares argument o to this object. Returns true if equal.
		 */
		public override bool Equals (object obj)
		{
			if (this == obj)
			{
				return true;
			}	
			if (obj == null || !(obj is CommandApdu))
			{
				return false;
			}
			// Equal when Le, the Le field length and the buffer contents are equal; the logging flags are ignored.
			return (le == ((CommandApdu) obj).le && apdu.Equals (((CommandApdu) obj).apdu)
				&& (IsLEDisabled || LeLength == ((CommandApdu) obj).LeLength));
		}
	}
}
