/*
 * Parses a chip card's answer-to-reset into timing and size parameters and builds a T=0 or T=1
 * protocol object. Pts can then switch that object to a faster rate, or from T=0 to T=1, before
 * any commands are sent. ProcessAtr checks the byte count with FullATR, walks the interface bytes
 * and picks the protocol. It sets Reader, BaudRate and CGT on the new object and only then calls
 * Initialise, which derives the timeouts from them. T0 maps each command onto reader transfers,
 * following up with GET RESPONSE, a resend with corrected length, or ENVELOPE. T1 wraps commands
 * in blocks with sequence bits, an XOR check byte, chaining and retry counters, all kept in fields
 * that persist across calls.
 */
using BasicCard.GenericCards;
using BasicCard.Terminals;
using System;
using System.Collections.Generic;

namespace BasicCard.ProcessorCards
{
  /// <summary>
  /// Holds the ATR-derived parameters shared by both protocols; subclasses set T and implement
  /// Initialise and DoCommandAndResponse.
  /// </summary>
  public abstract class Protocol
  {
    /// <summary>
    /// SW1 0x61 is followed by GET RESPONSE with SW2 as the length; SW1 0x6C is followed by
    /// resending the command with SW2 as P3.
    /// </summary>
    internal const byte sw1LeWarning = 0x61;
    internal const byte sw1LaWarning = 0x6C;

    protected byte FI;                 // Clock and Baud rate factors
    protected byte DI;
    protected byte N;                  // Extra Guard time 
    protected byte WI;                 // Work wait integer
    protected byte CWI;                // Character wait integer
    protected byte BWI;                // Block wait integer
    protected int IFSC;               // Max APDU size that the card can accept
    protected byte T;                  // Chosen protocol
    protected int BaudRate;           // In bits per second
    protected int CGT;                // Limited by data-rate in bits per millisecond

    protected bool T1Supported = false;// ATR indicates T1 supported

    protected ICardReaderProtocolInterface Reader;

    /// <summary>
    /// When non-zero, ProcessAtr returns fixed parameters for the characters it lists, and
    /// GetHistoricalCharacters returns fixed ASCII text instead of the card's bytes.
    /// </summary>
    private static byte OverrideATR;

    protected abstract void Initialise();
    public abstract byte[] DoCommandAndResponse(byte[] apdu);

    /// <summary>
    /// Does not set Reader or BaudRate; callers must set both before Initialise, which divides by
    /// BaudRate in T1.
    /// </summary>
    protected Protocol(byte FI, byte DI, byte N, byte WI, byte CWI, byte BWI,
                        int IFSC, byte CGT)
    {
      this.FI = FI;
      this.DI = DI;
      this.N = N;
      this.WI = WI;
      this.CWI = CWI;
      this.BWI = BWI;
      this.IFSC = IFSC;
      this.CGT = CGT;
    }

    public static Protocol ProcessAtr(byte[] ATR, int SelectedT,
                                 bool CheckTCK, ICardReaderProtocolInterface Reader)
    {
      Protocol protocol;

      // ***** TEST ONLY *****
      switch ((char)OverrideATR)
      {
        // Each case here skips ATR parsing: it uses FI=DI=1, N=255, WI=10, CWI=5, BWI=4, CGT 11
        // and 9600 bit/s. IFSC is 0x50 for 'C', 0x20 for 'E' and 0x80 otherwise.
        case '0':                          // T=0, 9600bps
          protocol = new T0(1, 1, 255, 10, 5, 4, 128, 11);
          protocol.BaudRate = 9600;
          protocol.Reader = Reader;
          protocol.Initialise();
          return protocol;
        case 'C':                    // T=1, 9600bps IFSC=50H
        case 'E':                    // T=1, 9600bps IFSC=20H
        case 'P':                    // T=1, 9600bps
          protocol = new T1(1, 1, 255, 10, 5, 4,
                                 (OverrideATR == 'C' ? (byte)0x50 :
                                  OverrideATR == 'E' ? (byte)0x20 : (byte)0x80), 11);
          protocol.BaudRate = 9600;
          protocol.Reader = Reader;
          protocol.Initialise();
          return protocol;
        default:
          break;
      }

      // A full ATR is required
      if (!FullATR(ATR, ATR.Length))
      {
        // FullATR compares the length with what T0 and the TDi bytes announce, so a truncated or
        // padded ATR stops here before any indexing below.
        throw (new CardException(StatusWord.swBadATR));
      }
      // Check the initial TS byte
      if (ATR[0] != 0x3b && ATR[0] != 0x3f)
      {
        // 0x3B and 0x3F are the two TS values, for direct and inverse convention.
        throw (new CardException(StatusWord.swBadATR));
      }

      // These defaults apply when the matching interface byte is absent; FI=DI=1 gives 9600 bit/s
      // in ComputeBaudRate.
      byte T0, TA = 0, TD;
      byte FI = 1;                      // Set defaults
      byte DI = 1;
      byte N = 0;
      byte WI = 10;
      byte CWI = 13;
      byte BWI = 4;
      int IFSC = 32;
      byte xt = 0;

      // The high nibble flags TA1 to TD1; the low nibble counts historical bytes, which only
      // FullATR and GetHistoricalCharacters use.
      T0 = ATR[1];                      // Extract T0 byte
      int pos = 2;

      if ((T0 & 0x10) != 0)             // Extract TA(1) if present
      {
        // For example, TA1 = 0x13 gives FI 1 and DI 3.
        FI = (byte)((ATR[pos] & 0xFF) >> 4);
        DI = (byte)(ATR[pos] & 0x0F);
        pos++;
      }

      if ((T0 & 0x20) != 0) pos++;      // Ignore TB(1) if present
      if ((T0 & 0x40) != 0)             // Extract TC(1) if present
      {
        N = ATR[pos++];
      }

      byte MaxT = 0;
      byte tidx = 0;
      bool CustomBaudRate = false;
      // SupportsT1 is set for any non-zero protocol number and only decides whether TCK is
      // checked; UncertainT1 is set only when T=1 itself is listed.
      bool SupportsT1 = false, UncertainT1 = false;

      if ((T0 & 0x80) != 0)             // Check if TD(1) is present
      {
        TD = ATR[pos++];

        // tidx starts as TD1's protocol, may be replaced by TA2's, and decides which object is
        // built unless SelectedT is 1.
        tidx = (byte)(TD & 0x0F);       // Extract global protocol type
        if (tidx != 0)
        {
          SupportsT1 = true;
        }
        if (tidx == 1)
        {
          UncertainT1 = true;
        }
        if (tidx == 0xf)
        {
          xt = 1;                       // Card has character guard time of 12 etu 
        }

        if ((TD & 0x10) != 0)           // Check TA(2) present
        {
          TA = ATR[pos++];
          // TA2's presence enables the TA1 rate, but only if TA2 bit 0x10 is clear.
          CustomBaudRate = true;
          tidx = (byte)(TA & 0x0F);     // Extract next protocol type
        }

        if ((TD & 0x20) != 0) pos++;    // Ignore TB(2)

        if ((TD & 0x40) != 0)           // Check TC(2) present
        {
          WI = ATR[pos++];              // Extract Work wait integer (T=0)
        }

        // Bytes after each further TDi are read only when that TDi names T=1; for other protocols
        // pos just skips them.
        while ((TD & 0x80) != 0)        // While interface bytes are present
        {
          TD = ATR[pos++];
          MaxT = (byte)(TD & 0x0F);

          if (MaxT != 0)
          {
            SupportsT1 = true;
          }
          if (MaxT == 1)
          {
            UncertainT1 = true;
          }
          if (MaxT == 0xf)
          {
            xt = 1;
          }

          if ((TD & 0x10) != 0)         // If TAx present
          {
            if (MaxT == 1)              // Extract IFS if T=1 supported
            {
              // IFSC must lie in 1..254.
              IFSC = ATR[pos] & 0xFF;
              if (IFSC == 0 || IFSC == 0xFF)
              {
                throw (new CardException(StatusWord.swBadATR));
              }

            }
            pos++;

          }

          if ((TD & 0x20) != 0)         // TBx present
          {
            if (MaxT == 1)              // Extract CWI and BWI if T=1
            {

              // For example, TB = 0x45 gives BWI 4 and CWI 5.
              BWI = (byte)((ATR[pos] & 0xFF) >> 4);
              CWI = (byte)(ATR[pos] & 0x0F);
            }
            pos++;
          }

          if ((TD & 0x40) != 0)         // TCx present
          {
            if (MaxT == 1)              // Checksum used if T=1
            {
              // Only 0 or 1 is accepted, and 1 is refused when tidx is already 1, because T1
              // builds only the XOR check byte (AddLRC).
              if ((ATR[pos] & 0xFF) > 1)
              {
                throw (new CardException(StatusWord.swBadATR));
              }
              if (ATR[pos] == 1 && tidx == 1)
              {
                throw (new CardException(StatusWord.swBadATR));
              }
            }
            pos++;
          }
        }
      }

      // SelectedT 0 needs tidx 0; SelectedT 1 needs T=1 listed anywhere and forces tidx to 1; any
      // other value keeps the ATR's choice.
      switch (SelectedT)                // Check if card supports selected protocol
      {
        case 0:
          if (tidx != 0)
          {
            throw (new CardException(StatusWord.swBadATR));
          };
          break;
        case 1:
          if (!UncertainT1)
          {
            throw (new CardException(StatusWord.swBadATR));
          }
          tidx = 1;
          break;
      }

      // Only T=0 and T=1 are built; a TA2 naming, say, T=15 ends in swBadATR.
      switch (tidx)                     // Instantiate the correct protocol object
      {
        case 0:                         // T=0 protocol
          protocol = new T0(FI, DI, N, WI, CWI, BWI, IFSC, 0);
          protocol.Reader = Reader;
          break;
        case 1:                         // T=1 protocol
          protocol = new T1(FI, DI, N, WI, CWI, BWI, IFSC, 0);
          protocol.Reader = Reader;
          break;
        default:
          throw (new CardException(StatusWord.swBadATR));
      }
      // Overwrites the constructor's value, so a T0 object can report T=1 support; Pts uses this
      // to request T=1.
      protocol.T1Supported = UncertainT1;   // Store for reference
      // For example, with TA2 present, TA2 bit 0x10 clear and TA1 = 0x13, the rate is 4 × 3571200
      // / 372 = 38400.
      if (CustomBaudRate && ((TA & 0x10) == 0))
      {
        protocol.BaudRate = ComputeBaudRate(FI, DI);
        if (protocol.BaudRate == 0)
        {
          throw (new CardException(StatusWord.swBadATR));
        }
      }
      else
      {
        protocol.BaudRate = 9600;
      }

      // N = 255 gives the minimum of 11. A listed T=15 rescales N by the card rate with rounding:
      // at 9600 with FI=DI=1 and N=2, (19200 + 4800) / 9600 = 2, plus 12 = 14. Otherwise CGT is 12
      // + N. ComputeBaudRate runs here even without TA2, so an unassigned FI or DI throws.
      if ((N & 0xff) == 255)
        protocol.CGT = 11;
      else if (xt != 0)
      {
        int cgt = protocol.BaudRate * N;
        cgt += ComputeBaudRate(FI, DI) / 2;
        cgt /= ComputeBaudRate(FI, DI);
        cgt += 12;
        protocol.CGT = (byte)(cgt & 0xff);
      }
      else
        protocol.CGT = (byte)(12 + N);

      // XOR over T0 through TCK, skipping TS, must come to zero.
      if (SupportsT1 && CheckTCK)  // Validate checksum if required
      {
        byte tck = 0;
        for (int idx = 1; idx < ATR.Length; idx++)
        {
          tck ^= ATR[idx];
        }
        if (tck != 0)
        {
          throw (new CardException(StatusWord.swBadATR));
        }
      }

      // Must come after BaudRate and CGT are set, since the timeouts are derived from them.
      protocol.Initialise();            // Setup protocol parameters

      return protocol;
    }

    /// <summary>
    /// Walks the TA/TB/TC/TD chain without reading TA–TC values and expects a TCK byte when any TDi
    /// names a non-zero protocol. Example: 3B 80 01 needs one more byte (TCK), so the length must
    /// be 3 + 0 + 1 = 4.
    /// </summary>
    private static bool FullATR(byte[] ATR, int len)
    {
      if (len < 2)
      {
        return false;
      }

      byte T0 = ATR[1];

      // Taken before the loop reuses T0 for each TDi, whose low nibble is a protocol number
      // instead.
      byte Tk = (byte)(T0 & 0x0f);

      bool SupportsT1 = false;

      int pos = 2;

      while (true)
      {

        if ((T0 & 0x10) != 0)      // TA present
        {
          pos++;
        }
        if ((T0 & 0x20) != 0)      // TB present
        {
          pos++;
        }
        if ((T0 & 0x40) != 0)      // TC present
        {
          pos++;
        }

        if ((T0 & 0x80) == 0)
        {
          break;
        }
        // else we need the next T0
        if (pos >= len)          // pos points to next T0?
        {
          return false;
        }
        T0 = ATR[pos++];
        if ((T0 & 0x0F) != 0)
        {
          SupportsT1 = true;
        }
      }

      return (len == pos + Tk + (SupportsT1 ? 1 : 0));   // no escape sequence
    }

    /// <summary>
    /// Uses len only for FullATR, then reuses it as the historical byte count and copies that many
    /// bytes after the interface bytes.
    /// </summary>
    public static byte[] GetHistoricalCharacters(byte[] ATR, int len)
    {
      if (OverrideATR != 0)
        return BasicCard.Tools.GetStringBytes("ATR IGNORED", System.Text.Encoding.ASCII);

      if (!FullATR(ATR, len))
      {
        throw (new CardException(StatusWord.swBadATR));
      }

      byte T0 = ATR[1];

      len = (byte)(T0 & 0x0f);

      int pos = 2;

      while (true)
      {
        if ((T0 & 0x10) != 0)      // TA present
        {
          pos++;
        }
        if ((T0 & 0x20) != 0)      // TB present
        {
          pos++;
        }
        if ((T0 & 0x40) != 0)      // TC present
        {
          pos++;
        }

        if ((T0 & 0x80) == 0)
        {
          break;
        }

        T0 = ATR[pos++];
      }

      byte[] result = new byte[len];
      Array.Copy(ATR, pos, result, 0, len);
      return result;
    }

    /// <summary>
    /// Both tables are indexed by a nibble. The rate is D × 3571200 / F, so FI=DI=1 gives 9600 and
    /// DI=3 gives 38400. Zero entries throw swBadATR.
    /// </summary>
    private static int ComputeBaudRate(byte FI, byte DI)
    {
      // Clock multiplier based on FI
      short[] f = { 372, 372, 558, 744, 1116, 1488, 1860, 0, 0,
                    512, 768, 1024, 1536, 2048, 0, 0 };

      short F = f[FI];

      // Divider based on DI
      byte[] d = { 0, 1, 2, 4, 8, 16, 32, 0, 12, 20, 0, 0, 0, 0, 0, 0 };

      byte D = d[DI];

      if (F == 0 || D == 0)
      {
        throw (new CardException(StatusWord.swBadATR));
      }

      return D * 3571200 / F;   // bits per second
    }

    /// <summary>
    /// Reports whether T=1 is usable: set from the ATR by ProcessAtr and true for every T1 object.
    /// </summary>
    public bool SupportsT1
    {
      get
      {
        return T1Supported;
      }
    }

    /// <summary>
    /// Runs only at the 9600 default; any other rate returns the object unchanged. DIMask bit n (1
    /// &lt;&lt; n) allows DI n.
    /// </summary>
    public static Protocol Pts(Protocol protocol, int DIMask)
    {
      if (protocol.BaudRate != 9600)
      {
        return protocol;
      }

      byte tDI = protocol.DI;
      // Checks run from the largest D downward (DI 6, 9, 5, 8, 4, 3, 2 give D 32, 20, 16, 12, 8,
      // 4, 2), taking the fastest DI allowed and not faster than the card's. Example: mask 0x18
      // with card DI 6 picks 4.
      if ((DIMask & 0x40) != 0 && tDI == 6)
      {
        tDI = 6;
      }
      else if ((DIMask & 0x200) != 0 && (tDI == 6 || tDI == 9))
      {
        tDI = 9;
      }
      else if ((DIMask & 0x20) != 0 && tDI >= 5 && tDI != 8)
      {
        tDI = 5;
      }
      else if ((DIMask & 0x100) != 0 && tDI >= 5)
      {
        tDI = 8;
      }
      else if ((DIMask & 0x10) != 0 && tDI >= 4)
      {
        tDI = 4;
      }
      else if ((DIMask & 0x08) != 0 && tDI >= 3)
      {
        tDI = 3;
      }
      else if ((DIMask & 0x04) != 0 && tDI >= 2)
      {
        tDI = 2;
      }
      else
      {
        tDI = 1;
      }

      // No PPS is sent when the rate stays at DI 1 and there is no T=0 to T=1 switch to request.
      if (tDI == 1 && (protocol.T == 1 || !protocol.T1Supported))
      {
        return protocol; // No baud rate change required
      }

      // Generate PPS1 request
      ByteBuffer rq = new ByteBuffer(4);
      // PPSS 0xFF, then PPS0 with the protocol in its low nibble and bit 0x10 marking PPS1. PPS1
      // is 0x10 | tDI, meaning FI 1. PCK makes the XOR of all bytes zero; T=1 with tDI 3 gives FF
      // 11 13 FD.
      rq.Append(0xFF);
      byte num = 0xFF;
      rq.Append(protocol.T1Supported ? (byte)0x01 : (byte)0x00);
      if (tDI >= 2)
      {
        rq[1] |= 0x10;
        rq.Append((byte)(0x10 | tDI));
        num ^= rq[2];
      }
      num ^= rq[1];
      rq.Append(num);

      // Generate new protocol based on PPS request
      byte[] rsp = protocol.Reader.PtsRequest(rq.GetData(), 1000, 1000);
      // An exact echo accepts the request. Otherwise only a three-byte reply without PPS1 and with
      // a valid PCK is accepted, and the card then stays at DI 1.
      if (rsp != null && rq.Length == rsp.Length)
      {
        for (int idx = 0; idx < rsp.Length; idx++)
        {
          if (rsp[idx] != rq[idx])
          {
            throw (new CardException(StatusWord.swPTSError));
          }
        }
      }
      else
      {
        // See if T=0 was used
        if (rsp == null || rsp.Length != 3)
        {
          throw (new CardException(StatusWord.swPTSError));
        }
        if (rsp[0] != 0xff || rsp[1] != (rq[1] & 0xef) ||
           rsp[2] != (0xFF ^ rsp[1]))
        {
          throw (new CardException(StatusWord.swPTSError));
        }
        tDI = 1;
      }

      // A reply with PPS0 bit 0 set turns a T0 object into a T1 with the same ATR parameters; DI
      // keeps the ATR value and only BaudRate reflects tDI.
      if (protocol.T == 0 && (rsp[1] & 0x01) != 0)
      {
        Protocol t1 = new T1(protocol.FI, protocol.DI, protocol.N,
                     protocol.WI, protocol.CWI, protocol.BWI,
                     protocol.IFSC, (byte)protocol.CGT);
        t1.Reader = protocol.Reader;
        protocol = t1;
      }
      // F is fixed at 372, matching FI 1 in PPS1; Initialise then recomputes the timeouts for the
      // new rate.
      protocol.BaudRate = ComputeBaudRate(1, tDI);
      protocol.Initialise();
      return protocol;
    }

    public byte GetT()
    {
      return T;
    }
  }

  /// <summary>
  /// Maps each APDU onto T=0 header transfers through Reader, using WorkWaitingTime from Initialise
  /// as the timeout.
  /// </summary>
  class T0 : Protocol
  {
    int WorkWaitingTime;

    public T0(byte FI, byte DI, byte N, byte WI, byte CWI, byte BWI,
  int IFSC, byte CGT)
      : base(FI, DI, N, WI, CWI, BWI, IFSC, CGT)
    {
      T = 0;
      T1Supported = false;
    }

    // This method uses the data inputs as defined in terms com the APDU
    // command. Since T0 is not an APDU protocol this depends on the 
    // calling application to preform the adaptation
    public override byte[] DoCommandAndResponse(byte[] APDU)
    {
      // 0x104 bytes hold a 5-byte header plus up to 255 data bytes.
      byte[] TPDU = new byte[0x104];

      // Catch invalid Command values
      if (APDU[0] == 0xff)     // CLA is reserved
      {
        throw new CommsException(StatusWord.swReservedCLA);
      }

      // INS values with high nibble 6 or 9 are refused; those are the SW1 values, such as 0x61,
      // 0x6C and 0x90, handled below.
      if ((APDU[1] & 0xf0) == 0x60 || (APDU[1] & 0xf0) == 0x90) // INS is reserved
      {
        throw new CommsException(StatusWord.swReservedINS);
      }

      int timeout = WorkWaitingTime;
      CommandApdu command = new CommandApdu(APDU);
      TPDU[0] = command.CLA; TPDU[1] = command.INS;
      TPDU[2] = command.P1; TPDU[3] = command.P2;

      // No command data: only the header is sent and any data comes back in this transfer.
      if (command.ExtendedLC == 0)
      {
        if (command.IsLEDisabled)
        {
          TPDU[4] = 0;
          return Reader.ExchangeT0Type1(TPDU, timeout);
        }

        // The byte cast sends Le 256 as P3 0.
        if (!command.UseExtendedLC && !command.UseExtendedLE
          || (command.LE != 0 && command.LE <= 256))
        {
          TPDU[4] = (byte)command.LE;
          APDU = Reader.ExchangeT0Outgoing(TPDU, timeout);

          // Only a bare status word gets a follow-up; a reply with data is returned as is.
          if (APDU.Length == 2)
          {
            switch (APDU[0])
            {
              case sw1LeWarning:
                APDU = GetResponse(command.LE, APDU, timeout);
                break;
              // For 6Cxx with xx non-zero, the header is resent with P3 = xx, e.g. 6C 10 asks
              // again for 16 bytes.
              case sw1LaWarning:
                if (APDU[1] == 0)
                {
                  // Le === 0 is equivalent to Le == 256
                  APDU[0] = 0x90;
                  APDU[1] = 0x00;
                }
                else
                  APDU = ResendCommand(TPDU, APDU, timeout);
                break;
              default: break;
            }
          }

          return APDU;
        }
        else
        {
          // case 4e, and 2e switch to case 4
          TPDU[4] = 0;

          // P3 0 asks for 256 bytes; the reply must be a bare status word or exactly 0x102 bytes
          // (256 data plus SW1 SW2).
          APDU = Reader.ExchangeT0Outgoing(TPDU, timeout);
          if (APDU.Length == 2)
          {
            switch (APDU[0])
            {
              case sw1LeWarning:
                APDU = GetResponse(command.LE, APDU, timeout);
                return APDU;
              case sw1LaWarning:
                APDU = ResendCommand(TPDU, APDU, timeout);
                return APDU;
            }
            return APDU;
          }
          if (APDU.Length != 0x102)
          {
            throw new CommsException(StatusWord.swT0Error);
          }
          return APDU;
        }
      }
      else if (command.ExtendedLC <= 255
          && command.LE <= 255)
      {
        // Lc 1..255 with Le up to 255: the header and data go out in one incoming transfer with P3
        // = Lc.
        TPDU[0] = command.CLA; TPDU[1] = command.INS;
        TPDU[2] = command.P1; TPDU[3] = command.P2;
        TPDU[4] = (byte)command.ExtendedLC;
        command.CopyIData(TPDU, 5);
        APDU = Reader.ExchangeT0Incomming(TPDU, timeout);
      }
      else
      {
        // Larger commands are sent whole, header included, inside ENVELOPE commands.
        APDU = SendEnvelope(APDU, timeout);
      }

      // Commands with data must return only a status word; response data is fetched below.
      if (APDU.Length != 2)
      {
        throw new CommsException(StatusWord.swT0Error);
      }

      if (command.IsLEDisabled)
      {
        return APDU;
      }

      // After 9000, GET RESPONSE first asks for 256 bytes; after 61xx it asks for xx.
      if ((APDU[0] == 0x90 && APDU[1] == 0x00)
        || (APDU[0] == 0x61))
        APDU = GetResponse(command.LE, APDU, timeout);

      return APDU;
    }

    // Call when only Lc > 256 available
    private byte[] SendEnvelope(byte[] APDU, int Timeout)
    {
      // Sends the APDU in chunks of at most 255 bytes; 600 bytes go as 255, 255 and 90. Each chunk
      // must get 9000, otherwise that reply is returned. A header-only ENVELOPE with P3 0 follows.
      byte[] Header = new byte[4] { 0x00, 0xC2, 0x00, 0x00 };
      byte[] TPDU = new byte[0x104];
      byte[] ReceivedAPDU;

      Header.CopyTo(TPDU, 0);

      int APDUIndex = 0;
      int ToBeSent = APDU.Length;

      // Send the command in envelope parts
      while (ToBeSent > 0)
      {
        // Send the next part
        TPDU[0x04] = (byte)(ToBeSent <= 255 ? ToBeSent : 255);
        System.Array.Copy(APDU, APDUIndex, TPDU, 0x05, TPDU[0x04]);
        ReceivedAPDU = Reader.ExchangeT0Incomming(TPDU, Timeout);

        if (ReceivedAPDU.Length != 2) return ReceivedAPDU;

        if (ReceivedAPDU[0] != 0x90 || ReceivedAPDU[1] != 0x00)
        {
          return ReceivedAPDU;
        }

        APDUIndex += TPDU[0x04];
        ToBeSent -= TPDU[0x04];
      }

      TPDU[0x04] = 0x00;

      ReceivedAPDU = Reader.ExchangeT0Type1(TPDU, Timeout);

      return ReceivedAPDU;
    }

    /// <summary>
    /// Collects data over repeated GET RESPONSE commands and appends the last status. Example: Le
    /// 300 after 61 00 asks for 256; after 61 2C, Le is 44, so it asks for 44, gets 9000 and stops
    /// with 300 data bytes.
    /// </summary>
    private byte[] GetResponse(int Le, byte[] APDU, int Timeout)
    {
      List<byte> Temporary = new List<byte>();

      byte[] GetResponseCommand = new byte[5] {
                    0x00,   // CLA
                    0xC0,   // INS = GET RESPONSE
                    0x00,   // P1
                    0x00,   // P2
                    0x00    // number of bytes requested
                };

      if (APDU[0] == 0x90)
      {
        GetResponseCommand[4] = 0x00;
      }
      else
      {
        GetResponseCommand[4] = APDU[1];
      }


      while (true)
      {
        // Set the length parameter to one that is permitted
        if (Le != 0)
        {
          // A smaller remaining Le shrinks the request; P3 0 counts as 256.
          if (Le < (GetResponseCommand[4] == 0 ? 0x100 : GetResponseCommand[4]))
          {
            GetResponseCommand[4] = (byte)Le;
          }
        }

        APDU = Reader.ExchangeT0Outgoing(GetResponseCommand, Timeout);

        // The reply must hold SW1 SW2 and no more data than requested.
        if (APDU.Length < 2 || APDU.Length - 2 > (GetResponseCommand[4] == 0 ? 0x100 : GetResponseCommand[4]))
        {
          throw new CommsException(StatusWord.swT0Error);
        }

        // Copy the returned data into the correct array
        Temporary.AddRange(APDU);

        // removes 2 elements from the point of index (count - 2)
        Temporary.RemoveRange(Temporary.Count - 2, 2);

        GetResponseCommand[4] = APDU[APDU.Length - 1];
        if (APDU[APDU.Length - 2] != 0x61)
        {
          // we got something different from 61XX - we're finished
          break;
        }

        // if they told us what to get, and we have enough
        // break out
        if (Le != 0)
        {
          // Reaching Le ends the loop even if the card still signals 61xx.
          Le -= APDU.Length - 2;
          if (Le == 0)
          {
            break;
          }
        }
      }

      Temporary.Add(APDU[APDU.Length - 2]);
      Temporary.Add(APDU[APDU.Length - 1]);

      return Temporary.ToArray();
    }

    /// <summary>
    /// P3 is replaced by SW2 of the 6Cxx reply; the header is otherwise unchanged.
    /// </summary>
    private byte[] ResendCommand(byte[] TPDU, byte[] APDU, int Timeout)
    {
      // Length gets corrected, and the rest of the command gets resent
      TPDU[4] = APDU[1];
      return Reader.ExchangeT0Outgoing(TPDU, Timeout);
    }

    protected override void Initialise()
    {
      // For example, WI 10 gives 1000, the timeout passed on every exchange.
      WorkWaitingTime = 100 * WI;
    }
  }

  /// <summary>
  /// Block protocol: NS, NR, IblockSent and Chaining persist across commands, starting from Reset
  /// in the constructor.
  /// </summary>
  class T1 : Protocol
  {
    /// <summary>
    /// These match the error bits of an R-block PCB and are returned by InputBlockError.
    /// </summary>
    private const byte EDCError = 1;
    private const byte OtherError = 2;

    // set in T1.Initialise()
    protected int BWT;
    protected int CWT;

    private bool Chaining;
    private bool IblockSent;

    /// <summary>
    /// First four bytes of the last block sent that was not a retry request, with its full length
    /// in ResendLen; RblockPCB holds the last R-block PCB sent, or 0.
    /// </summary>
    private byte[] ResendBuffer;
    private byte RblockPCB;
    private int ResendLen;
    private byte SndRetries;
    private byte RcvRetries;

    /// <summary>
    /// Raw block length after an exchange, and the data length once ReceiveBlock accepts an
    /// I-block.
    /// </summary>
    protected int InputLen;

    private int BlockTimeout;
    private int CharacterTimeout;
    private int BlockGuardTime;
    private int CharacterGuardTime;

    protected byte NAD;
    protected byte NR;
    protected byte NS;

    /// <summary>
    /// 259 bytes are the 3-byte prologue, up to 255 data bytes and the LRC.
    /// </summary>
    protected byte[] OutputBuffer = new byte[259];
    protected byte[] InputBuffer = new byte[259];

    public T1(byte FI, byte DI, byte N, byte WI, byte CWI, byte BWI,
    int IFSC, byte CGT)
      : base(FI, DI, N, WI, CWI, BWI, IFSC, CGT)
    {
      T = 1;
      T1Supported = true;
      ResendBuffer = new byte[4];

      Reset();
    }

    /// <summary>
    /// Every send is also a receive, so each handler below leaves a fresh reply in InputBuffer for
    /// ReceiveBlock to examine.
    /// </summary>
    private void SendAndReceive(int len)
    {
      int timeout = BlockTimeout;
      InputLen = Reader.ExchangeT1Blocks(OutputBuffer, len,
                                   InputBuffer, timeout,
                                   CharacterTimeout);
    }

    /// <summary>
    /// The card must acknowledge a chained block with an R-block before the next one is sent.
    /// </summary>
    private void SendChainedIblock(byte[] INF, int pos, int len)
    {
      SendIblock(INF, pos, len, true);
      ReceiveBlock(true);
    }

    /// <summary>
    /// The reply stays in InputBuffer, where ReceiveFirstIblock checks it.
    /// </summary>
    private void SendLastIblock(byte[] INF, int pos, int len)
    {
      SendIblock(INF, pos, len, false);
    }

    private void SendIblock(byte[] INF, int pos, int len, bool chained)
    {
      if (len > 255)
      {
        throw new CommsException(StatusWord.swCommandTooLong);
      }

      SndRetries = RcvRetries = 0;

      // The first I-block after Reset carries N(S) 0; each later one flips it.
      if (IblockSent)
      {
        NS ^= 1;
      }
      IblockSent = true;
      OutputBuffer[0] = NAD;
      OutputBuffer[1] = (byte)(NS << 6);
      if (chained)
      {
        OutputBuffer[1] |= 0x20;  // Set M-bit
      }
      OutputBuffer[2] = (byte)len;
      System.Array.Copy(INF, pos, OutputBuffer, 3, len);
      AddLRC(len + 3);
      SendAndReceive(len + 4);
    }

    /// <summary>
    /// Validates the reply already in InputBuffer; data that would not fit in INF after pos throws
    /// swT1Error.
    /// </summary>
    private int ReceiveFirstIblock(byte[] INF, int pos)
    {
      ReceiveBlock(false);
      if (InputLen > INF.Length - pos)
      {
        throw new CardException(StatusWord.swT1Error);
      }
      System.Array.Copy(InputBuffer, 0, INF, pos, InputLen);
      return InputLen;
    }

    /// <summary>
    /// The R-block acknowledgement makes the card send its next chained block.
    /// </summary>
    private int ReceiveNextIblock(byte[] INF, int pos)
    {
      SendChainingResponse();
      ReceiveBlock(false);
      if (InputLen > INF.Length - pos)
      {
        throw new CardException(StatusWord.swT1Error);
      }
      System.Array.Copy(InputBuffer, 0, INF, pos, InputLen);
      return InputLen;
    }

    /// <summary>
    /// Loops until the expected block arrives; each retry or S-block handler performs a new
    /// exchange first. It stops otherwise only when retry limits throw.
    /// </summary>
    private void ReceiveBlock(bool chaining)
    {
      byte err;

      while (true)
      {
        // Calculate BlockTimeout here according to the BWT
        BlockTimeout = (BWT * 1000 - 1) / BaudRate + 1;

        // Check if block is valid
        err = InputBlockError();
        if (err != 0)
        {
          RequestRetry(err); continue;
        }

        // Check if incoming block is retry request
        if (IsRetryRequest())
        {
          SendRetry(); continue;
        }

        // Check if incoming block is S-block request
        if (IsSblock())
        {
          HandleSblockRequest(); continue;
        }

        if (chaining)
        {
          // Expects an R-block whose N(R) is the opposite of NS: 0x90 when NS is 0, 0x80 when NS
          // is 1.
          if (InputBuffer[2] == 0 && InputBuffer[1] == (0x90 ^ NS << 4))
          {
            break;
          }
          else
          {
            RequestRetry(OtherError); continue;
          }
        }
        else
        {
          byte PCB = InputBuffer[1];
          // Masking 0xDF drops the M bit, accepting only an I-block whose N(S) equals NR: with NR
          // 1, PCB 0x40 or 0x60.
          if ((PCB & 0xdf) == NR << 6)
          {
            SndRetries = RcvRetries = 0;
            NR ^= 1;
            InputLen = InputBuffer[2];
            // Moves the data to the start so that callers copy from index 0.
            System.Array.Copy(InputBuffer, 3, InputBuffer, 0, InputLen);
            Chaining = ((PCB & 0x20) != 0);
            break;
          }
          else
          {
            RequestRetry(OtherError); continue;
          }
        }
      }
    }

    private void SendChainingResponse()
    {
      OutputBuffer[0] = NAD;
      // NR has already been flipped, so this asks for the next block.
      OutputBuffer[1] = (byte)(0x80 | NR << 4);
      OutputBuffer[2] = 0;
      AddLRC(3);
      SendAndReceive(4);
    }

    /// <summary>
    /// Checks LEN + 4 against the received length, then the node address with its nibbles swapped
    /// (NAD 0x12 expects 0x21), then that the XOR over every byte, LRC included, is zero.
    /// </summary>
    private byte InputBlockError()
    {
      if (InputLen < 4 || (InputLen != InputBuffer[2] + 4))
      {
        return OtherError;
      }
      if (InputBuffer[0] != (byte)((NAD << 4) | (NAD & 0xFF) >> 4))
      {
        return OtherError;
      }

      byte lrc = 0;

      for (int i = 0; i < InputLen; i++)
      {
        lrc ^= InputBuffer[i];
      }
      if (lrc != 0)
      {
        return EDCError;
      }
      return 0;
    }

    /// <summary>
    /// An R-block whose N(R) equals our NS and that carries error 1 or 2 means the card wants our
    /// last block again.
    /// </summary>
    private bool IsRetryRequest()
    {
      if (InputBuffer[2] != 0)
      {
        return false;
      }

      byte PCB = InputBuffer[1];
      if ((PCB & 0xF0) != (0x80 + (NS << 4)))
      {
        return false;
      }

      PCB &= 0x0F;
      return (PCB == EDCError || PCB == OtherError);
    }

    /// <summary>
    /// Only S requests (high nibble 0xC); S responses (0xE) fall through to the I-block and R-block
    /// checks.
    /// </summary>
    private bool IsSblock()
    {
      return ((InputBuffer[1] & 0xF0) == 0xC0);
    }

    /// <summary>
    /// Allows three R-block requests per block, then throws. It repeats the last R-block if one was
    /// sent last; otherwise it builds 0x80 + NR&lt;&lt;4 + err, e.g. NR 1 with an EDC error gives
    /// 0x91.
    /// </summary>
    private void RequestRetry(byte err)
    {
      // Punish the card if it sends a bad block
      Reader.WaitForSilence(2 * CharacterTimeout);

      // If a R(Other) has been sent then S-block must be requested
      if ((ResendBuffer[1] & 0xF0) == 0xC0)
      {
        SendRetry(); return;
      }

      if (RcvRetries == 3)
      {
        throw new CardException(StatusWord.swT1Error);
      }
      RcvRetries++;

      OutputBuffer[0] = NAD;
      if (RblockPCB != 0)
      {
        OutputBuffer[1] = RblockPCB;
      }
      else
      {
        OutputBuffer[1] = (byte)(0x80 + (NR << 4) + err);
      }
      OutputBuffer[2] = 0;

      // Passing true keeps the stored block unless it is 0x82, so SendRetry resends the original
      // block.
      AddLRC(3, true);
      SendAndReceive(4);
    }

    /// <summary>
    /// Allows three resends, then throws; copies the four saved bytes back to the front of
    /// OutputBuffer and sends ResendLen bytes.
    /// </summary>
    private void SendRetry()
    {
      if (SndRetries == 3)
      {
        throw new CardException(StatusWord.swT1Error);
      }
      System.Array.Copy(ResendBuffer, 0, OutputBuffer, 0, 4);
      SndRetries++;
      SendAndReceive(ResendLen);
    }

    /// <summary>
    /// An IFS request (0xC1) changes IFSC for later chaining. A WTX request (0xC3) scales
    /// BlockTimeout: BWT 15371, multiplier 2 and 9600 give 30742000/9600 = 3202 milliseconds. Any
    /// other S request gets an R-block.
    /// </summary>
    private void HandleSblockRequest()
    {
      byte PCB = InputBuffer[1];
      int len = InputBuffer[2];

      switch (PCB)
      {
        case 0xc1:
          // IFSD request - we do not need to check the current comms speed
          if (len != 1)
          {
            RequestRetry(OtherError); return;
          }
          IFSC = InputBuffer[3] & 0xFF;
          break;

        case 0xc3:
          // Timeout request
          if (len != 1)
          {
            RequestRetry(OtherError); return;
          }
          // We're called after BWT has been set to default value,
          // but the IFD can change the BWT for T=1 protocol
          BlockTimeout = (int)((long)BWT * InputBuffer[3] * 1000 / BaudRate);
          break;

        default:
          RequestRetry(OtherError);
          return;
      }

      SndRetries = RcvRetries = 0;

      // Send the response to the card
      OutputBuffer[0] = NAD;
      // The response PCB is the request's plus 0x20 (0xC1 gives 0xE1), echoing LEN and the value
      // byte.
      OutputBuffer[1] = (byte)(PCB + 0x20);
      OutputBuffer[2] = (byte)len;
      OutputBuffer[3] = InputBuffer[3];

      AddLRC(len + 3);
      SendAndReceive(len + 4);
    }

    /// <summary>
    /// Writes the XOR of the first len bytes after them. It saves the block for resending unless it
    /// is a retry request, and records its PCB in RblockPCB only when bits 7..5 are 100, as in an
    /// R-block.
    /// </summary>
    private void AddLRC(int len, bool RetryRequest)
    {
      byte lrc = 0;

      for (int i = 0; i < len; i++)
      {
        lrc ^= OutputBuffer[i];
      }
      OutputBuffer[len++] = lrc;

      if (!RetryRequest
        || ResendBuffer[1] == 0x82)
      {
        System.Array.Copy(OutputBuffer, 0, ResendBuffer, 0, 4);
        ResendLen = len;
      }

      RblockPCB = OutputBuffer[1];
      if ((RblockPCB & 0xE0) != 0x80)
      {
        RblockPCB = 0;
      }
    }

    private void AddLRC(int len)
    {
      AddLRC(len, false);
    }

    /// <summary>
    /// Splits the APDU into IFSC-sized chained I-blocks: 300 bytes with IFSC 32 go as nine chained
    /// blocks and a last one of 12. The reply chain is gathered into a 2048-byte buffer, and a
    /// longer reply throws swT1Error.
    /// </summary>
    public override byte[] DoCommandAndResponse(byte[] apdu)
    {
      byte[] response;
      byte[] result = new byte[2048];

      int pos = 0;
      int remaining = apdu.Length;

      while (remaining > IFSC)
      {
        SendChainedIblock(apdu, pos, IFSC);
        pos += IFSC;
        remaining -= IFSC;
      }

      SendLastIblock(apdu, pos, remaining);

      int responseLen = 0;
      int resultLen = 0;

      responseLen = ReceiveFirstIblock(result, resultLen);
      resultLen += responseLen;

      while (Chaining)
      {
        responseLen = ReceiveNextIblock(result, resultLen);
        resultLen += responseLen;
      }

      response = new byte[resultLen];

      System.Array.Copy(result, response, resultLen);

      return response;
    }

    protected override void Initialise()
    {
      // At 9600 with BWI 4 and CWI 13, BWT = 11 + 153600/10 = 15371 and CWT = 11 + 8192 = 8203.
      // The (x·1000 − 1)/rate + 1 form rounds the milliseconds up, giving a BlockTimeout of 1602.
      BWT = 11 + (BaudRate << BWI) / 10;
      CWT = (int)(11L + ((long)1 << CWI));
      BlockTimeout = (BWT * 1000 - 1) / 9600 + 1;
      CharacterTimeout = (int)(((long)CWT * 1000 - 1) / 9600 + 1);
      CharacterGuardTime = (CGT * 1000 - 1) / BaudRate + 1;
      BlockGuardTime = 21999 / BaudRate + 1;
    }

    /// <summary>
    /// Restores the state that the first I-block and the first expected reply depend on: both
    /// sequence bits 0, no I-block sent yet, no saved R-block or resend length.
    /// </summary>
    protected void Reset()
    {
      NS = NR = SndRetries = RcvRetries = 0;
      IblockSent = false;
      NAD = 0;
      RblockPCB = 0;
      ResendLen = 0;
    }
  }
}
