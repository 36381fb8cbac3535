/*
 * Turns a card's answer-to-reset bytes into a T0 or T1 protocol object and can then negotiate a
 * faster bit rate with a PTS exchange. ProcessAtr first checks the length with FullATR. It then
 * walks the chain of interface bytes and builds the subclass for the chosen protocol type. Before
 * calling Initialise it sets BaudRate, CGT, T1Supported and Reader, because subclasses derive
 * their timeouts from these in Initialise. Pts may return a different object than it was given, so
 * callers must keep its result. GetHistoricalCharacters walks the same chain to find the trailing
 * historical bytes.
 */
using System;
using System.Linq;
using System.Text;

using BasicCard.GenericCards;
using BasicCard.Logging;

namespace BasicCard.ProcessorCards
{
    public abstract class Protocol
    {
        internal const byte sw1LeWarning = (byte)'a';
        internal const byte sw1LaWarning = (byte)'l';

        /// <summary>
        /// When nonzero, ProcessAtr ignores the ATR and builds a fixed protocol chosen by this
        /// character, and GetHistoricalCharacters returns fixed ASCII text.
        /// </summary>
        private static byte OverrideATR = 0;

        protected Byte T;
        /// <summary>
        /// FI and DI index the two tables in ComputeBaudRate, N feeds the guard time, WI sets the
        /// T0 work waiting time, and CWI and BWI set the T1 character and block timeouts.
        /// </summary>
        protected Byte FI, DI, N, WI, CWI, BWI;
        /// <summary>
        /// Largest information field per block; T1 splits commands into chained blocks of at most
        /// this many bytes.
        /// </summary>
        protected Int32 IFSC;
        protected Int32 BaudRate;	// in bits per second
        /// <summary>
        /// Character guard time; ProcessAtr derives it from N and T1 turns it into
        /// CharacterGuardTime.
        /// </summary>
        protected Int32 CGT;
        /// <summary>
        /// Pts writes this into the low bit of PPS0 to ask the card for protocol 1.
        /// </summary>
        protected Boolean T1Supported;
        protected ICardReaderProtocolInterface Reader;


        /// <summary>
        /// BaudRate, Reader, T and T1Supported are not set here; the subclass constructor and
        /// ProcessAtr or Pts fill them in before Initialise runs.
        /// </summary>
        protected Protocol(byte FI, byte DI, byte N, byte WI,
                           byte CWI, byte BWI, Int32 IFSC, byte CGT)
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

        /// <summary>
        /// Must run after BaudRate and Reader are assigned, since the subclasses compute their
        /// timeouts from the current field values.
        /// </summary>
        protected abstract void Initialise();

        public abstract byte[] DoCommandAndResponse(byte[] apdu);

        /// <summary>
        /// SelectedT 0 or 1 forces that protocol or throws if the ATR does not allow it; any other
        /// value keeps the type the ATR announces. CheckTCK turns on the checksum test.
        /// </summary>
        public static Protocol ProcessAtr(byte[] ATR, int SelectedT, Boolean CheckTCK, ICardReaderProtocolInterface Reader)
        {
            switch (OverrideATR)
            {
                case (byte)'0':
                    {
                        // Fixed T=0 at 9600 bit/s with FI and DI of 1, so no ATR field is read.
                        Protocol T = new T0(1, 1, 255, 10, 5, 4, 128, 11);
                        T.BaudRate = 9600;
                        T.Reader = Reader;
                        T.Initialise();
                        return T;
                    }
                case (byte)'C':
                case (byte)'E':
                case (byte)'P':
                    {
                        // Fixed T=1 whose IFSC depends on the override character: 'C' gives 80,
                        // 'E' gives 32 and 'P' gives 128.
                        Protocol T = new T1(1, 1, 255, 10, 5, 4,
                               OverrideATR == (byte)'C' ? 80
                                        : OverrideATR == (byte)'E' ? 32
                                            : 128, 11);
                        T.BaudRate = 9600;
                        T.Reader = Reader;
                        T.Initialise();
                        return T;
                    }

                default:
                    // Checked before any indexing so that every interface byte read below is known
                    // to exist.
                    if (!FullATR(ATR, ATR.Length))
                    {
                        throw new GenericCards.CardException(StatusWord.swBadATR);
                    }

                    // The first byte must be 0x3B or 0x3F; anything else is rejected.
                    if (ATR[0] != 0x3b && ATR[0] != 0x3f)
                    {
                        throw new GenericCards.CardException(StatusWord.swBadATR);
                    }
                    // High nibble flags which of TA1, TB1, TC1 and TD1 follow; low nibble is the
                    // count of historical bytes.
                    Byte T0 = ATR[1];
                    Byte i = 2;
                    // Defaults used whenever the ATR leaves out the byte that would set them.
                    Byte FI = 1;
                    Byte DI = 1;
                    Byte N = 0;
                    Byte WI = 10;
                    Byte CWI = 13;
                    Byte BWI = 4;
                    Int32 IFSC = 32;

                    // TA1 splits into FI (high nibble) and DI (low nibble); for example 0x13 gives
                    // FI 1 and DI 3.
                    if ((T0 & 0x10) != 0)
                    {
                        FI = (Byte)((ATR[i] & 0xFF) >> 4);
                        DI = (Byte)(ATR[i] & 0x0F);
                        i++;
                    }
                    // TB1 is skipped without being read.
                    if ((T0 & 0x20) != 0)
                    {
                        i++;
                    }
                    if ((T0 & 0x40) != 0)
                    {
                        N = ATR[i++]; ;
                    }
                    Byte TA;
                    Byte TCK = 0;
                    Byte TF = 0;
                    Boolean hasTCK = false;
                    Boolean hasT0 = false, hasT1 = false, hasT15 = false;
                    Boolean hasT1Default = false;

                    // The variable TCK holds the protocol type from TD1's low nibble. Any nonzero
                    // type marks that a check byte is present (hasT0), type 1 marks T=1 support,
                    // and type 15 marks global bytes.
                    if ((T0 & 0x80) != 0)
                    {
                        TA = ATR[i++];
                        TCK = (Byte)(TA & 0x0F);
                        if (TCK != 0)
                        {
                            hasT0 = true;
                        }

                        if (TCK == 1)
                        {
                            hasT1Default = true;
                        }

                        if (TCK == 15)
                        {
                            hasT15 = true;
                        }

                        // When TA2 is present, its low nibble replaces TCK, so the protocol built
                        // later follows TA2 rather than TD1.
                        if ((TA & 0x10) != 0)
                        {
                            TF = ATR[i++];
                            hasTCK = true;
                            TCK = (Byte)(TF & 0xF);
                        }

                        if ((TA & 0x20) != 0)
                        {
                            i++;
                        }

                        // TC2 sets the work waiting index WI.
                        if ((TA & 0x40) != 0)
                        {
                            WI = ATR[i++];
                        }

                        // Each further TDi gives a protocol type. The TA, TB and TC bytes after it
                        // are always skipped, but they are only interpreted when that type is 1:
                        // TA sets IFSC (0 and 255 rejected), TB sets BWI and CWI, and TC must be
                        // 0, or 1 only when TCK is not 1.
                        while ((TA & 0x80) != 0)
                        {
                            TA = ATR[i++];
                            Byte cur_p_type = (Byte)(TA & 0x0F);

                            if (cur_p_type != 0)
                            {
                                hasT0 = true;
                            }

                            if (cur_p_type == 1)
                            {
                                hasT1Default = true;
                            }

                            if (cur_p_type == 15)
                            {
                                hasT15 = true;
                            }

                            if ((TA & 0x10) != 0)
                            {
                                if ((cur_p_type == 1))
                                {
                                    IFSC = (ATR[i] & 0xFF);
                                    if (IFSC == 0 || IFSC == 255)
                                    {
                                        throw new GenericCards.CardException(StatusWord.swBadATR);
                                    }
                                }
                                i++;
                            }
                            if ((TA & 0x20) != 0)
                            {
                                if ((cur_p_type == 1))
                                {
                                    BWI = (Byte)((ATR[i] & 0xFF) >> 4);
                                    CWI = (Byte)(ATR[i] & 0x0F);
                                }
                                i++;
                            }

                            if ((TA & 0x40) != 0)
                            {
                                if ((cur_p_type == 1))
                                {
                                    if ((ATR[i] & 0xFF) > 1)
                                    {
                                        throw new GenericCards.CardException(StatusWord.swBadATR);
                                    }
                                    if (ATR[i] == 1 && TCK == 1)
                                    {
                                        throw new GenericCards.CardException(StatusWord.swBadATR);
                                    }
                                }
                                i++;
                            }
                        }
                    }

                    // Selecting 0 fails unless the parsed type is 0. Selecting 1 needs some TD
                    // byte to offer type 1 and then forces TCK to 1 even if another type came
                    // first.
                    switch (SelectedT)
                    {
                        case 0:
                            {
                                if (TCK != 0)
                                {
                                    throw new GenericCards.CardException(StatusWord.swBadATR);
                                }
                                break;
                            }

                        case 1:
                            {
                                if (!hasT1Default)
                                {
                                    throw new GenericCards.CardException(StatusWord.swBadATR);
                                }
                                /*
                                 * Allows selecting the T=1 protocol even when it
                                 * is not the default operation.
                                 */
                                TCK = 1;
                            }
                            break;
                    }
                    Protocol prot;
                    // Only types 0 and 1 are supported; the guard time passed here is replaced
                    // below.
                    switch (TCK)
                    {
                        case 0:
                            {
                                prot = new T0(FI, DI, N, WI, CWI, BWI, IFSC, 0);
                                prot.Reader = Reader;

                                break;
                            }

                        case 1:
                            {
                                prot = new T1(FI, DI, N, WI, CWI, BWI, IFSC, 0);
                                prot.Reader = Reader;

                                break;
                            }

                        default:
                            {
                                throw new GenericCards.CardException(StatusWord.swBadATR);
                            }

                    }

                    prot.T1Supported = hasT1Default;
                    // FI and DI are only applied when TA2 is present with bit 0x10 clear;
                    // otherwise the rate stays 9600. For example, FI 1 and DI 3 give 3571200·4/372
                    // = 38400.
                    if (hasTCK && (TF & 0x10) == 0)
                    {
                        prot.BaudRate = ComputeBaudRate(FI, DI);
                        if (prot.BaudRate == 0)
                        {
                            throw new GenericCards.CardException(StatusWord.swBadATR);
                        }
                    }
                    else
                    {
                        prot.BaudRate = 9600;
                    }

                    // N of 255 gives a guard time of 11. With global bytes, it is 12 plus
                    // BaudRate·N / ComputeBaudRate(FI, DI) rounded to nearest. Example: 9600, N 2,
                    // FI and DI 1 gives (19200+4800)/9600 + 12 = 14. Otherwise it is 12 + N.
                    if ((N & 0xFF) == 255)
                    {
                        prot.CGT = 11;
                    }
                    else if (hasT15)
                    {
                        Int32 temp = prot.BaudRate * (N & 0xFF);
                        temp = temp + (ComputeBaudRate(FI, DI) / 2);
                        temp = temp / (ComputeBaudRate(FI, DI));
                        temp = temp + 12;
                        prot.CGT = (byte)(temp & 0xFF);

                    }
                    else
                    {
                        prot.CGT = (byte)(12 + (N & 0xFF));
                    }

                    // XOR of every byte from T0 through the check byte must be zero; this is only
                    // tested when a check byte exists and CheckTCK is set.
                    if (hasT0)
                    {
                        if (CheckTCK)
                        {
                            Byte s11 = 0;
                            for (int j = 1; j < ATR.Length; j++)
                            {
                                s11 ^= ATR[j];
                            }
                            if (s11 != 0)
                            {
                                throw new GenericCards.CardException(StatusWord.swBadATR);
                            }
                        }
                    }
                    // Called last so the subclass sees the final BaudRate and CGT.
                    prot.Initialise();
                    return prot;
            }
        }

        /**
        * This may throw an exception if the ATR is not so long as it
        * should be.
        */
        private static Boolean FullATR(Byte[] ATR, Int32 len)
        {
            // Returns true only when len matches exactly the bytes the chain implies. For example,
            // 3B 12 11 AA BB has TA1 and two historical bytes, so o ends at 3 and len must be 5.
            if (len < 2)
                return false;

            // i starts as the format byte and is then replaced by each TDi in turn.
            byte i = ATR[1];
            byte k = (byte)(i & 0x0F);	// number of historical characters
            Boolean T15 = false;
            Int32 o = 2;

            for (; ; )
            {
                if ((i & 0x10) != 0)
                    o++;
                if ((i & 0x20) != 0)
                    o++;
                if ((i & 0x40) != 0)
                    o++;
                if ((i & 0x80) == 0)
                    break;

                // A TDi that announces a further TD byte past the end of the data makes the ATR
                // incomplete.
                if (o >= len)
                {
                    return false;
                }

                i = ATR[o++];

                // Any nonzero protocol type means one check byte follows the historical bytes.
                if ((i & 0x0F) != 0)
                    T15 = true;
            }

            return (len == o + k + (T15 ? 1 : 0));
        }

        /// <summary>
        /// The len argument is only used for the completeness check and is then reused for the
        /// historical byte count.
        /// </summary>
        public static Byte[] GetHistoricalCharacters(Byte[] ATR, Int32 len)
        {
            if (OverrideATR != 0)
            {
                return Tools.GetStringBytes("ATR IGNORED", Encoding.ASCII); ;
            }

            if (!FullATR(ATR, len))
            {
                throw new GenericCards.CardException(StatusWord.swBadATR);
            }

            Byte i = ATR[1];
            // From here len is the historical count from the format byte's low nibble, not the
            // caller's length.
            len = (Byte)(i & 0x0F);	// specified length of historical characters 
            Int32 o = 2;

            // Same walk as FullATR; o stops on the first historical byte.
            for (; ; )
            {
                if ((i & 0x10) != 0)
                    o++;
                if ((i & 0x20) != 0)
                    o++;
                if ((i & 0x40) != 0)
                    o++;
                if ((i & 0x80) == 0)
                    break;
                i = ATR[o++];
            }

            Byte[] histChars = new Byte[len];
            Array.Copy(ATR, o, histChars, 0, len);
            return histChars;
        }

        /**
        * Computes the baud rate from the FI and DI indices of the ATR.
        */
        private static Int32 ComputeBaudRate(Byte FI, Byte DI)
        {
            // F is indexed by FI and D by DI; both are nibbles, so they stay within the 16
            // entries. Zero entries are reserved values and throw.
            Int16[] F = new Int16[] { 372, 372, 558, 744, 1116, 1488, 1860, 0, 0, 512, 768, 1024, 1536, 2048, 0, 0};

            Int16 f = F[FI];
            Byte[] D = new Byte[]
                { 0, 1, 2, 4, 8, 16, 32, 0, 12, 20, 0, 0, 0, 0, 0, 0};

            Byte d = D[DI];

            if (f == 0 || d == 0)
            {
                throw new CardException(StatusWord.swBadATR);
            }
            else
            {
                // Rate is 3571200·d/f; FI 1 and DI 1 give 3571200/372 = 9600.
                return (Int32)(3571200L * d) / f;
            }
        }

        /// <summary>
        /// Negotiation is only tried from 9600 bit/s. The card's DI and the bits set in DIMask
        /// choose a target DI, the PPS request is sent, and the bit rate is recomputed with FI
        /// fixed at 1.
        /// </summary>
        public static Protocol Pts(Protocol protocol, Int32 DIMask)
        {

            if (protocol.BaudRate != 9600)
            {
                return protocol;
            }

            byte DI = protocol.DI;

            // Preference order is 6, 9, 5, 8, 4, 3, 2, then 1. For example, mask bits 3 and 4 with
            // a card DI of 5 choose 4.
            if ((DIMask & (1 << 6)) != 0 && DI == 6)
                DI = 6;
            else if ((DIMask & (1 << 9)) != 0 && (DI == 6 || DI == 9))
                DI = 9;
            else if ((DIMask & (1 << 5)) != 0 && (DI >= 5 && DI != 8))
                DI = 5;
            else if ((DIMask & (1 << 8)) != 0 && (DI >= 5))
                DI = 8;
            else if ((DIMask & (1 << 4)) != 0 && (DI >= 4))
                DI = 4;
            else if ((DIMask & (1 << 3)) != 0 && (DI >= 3))
                DI = 3;
            else if ((DIMask & (1 << 2)) != 0 && (DI >= 2))
                DI = 2;
            else
                DI = 1;

            // Skips the exchange when it would change neither the rate nor the protocol.
            if (DI == 1 && (protocol.T == 1 || !protocol.T1Supported))
            {
                return protocol;
            }

            ByteBuffer pts = new ByteBuffer(4);


            // PPSS is 0xFF and the check byte is the XOR of all earlier bytes. For example, T=1
            // with DI 3 sends FF 11 13 FD.
            pts.Append((Byte)0xff);
            byte ptsresponsesum = 0xff;

            pts.Append((Byte)(protocol.T1Supported ? 1 : 0));
            if (DI > 1)
            {
                pts[1] |= (Byte)0x10;
                // PPS1 carries FI 1 in its high nibble and the chosen DI in its low nibble.
                pts.Append((Byte)(0x10 + DI & 0xFF));
                ptsresponsesum ^= pts[2];
            }
            ptsresponsesum ^= pts[1];
            pts.Append(ptsresponsesum);

            byte[] ptsResponse = protocol.Reader.PtsRequest(pts.GetData(), 1000, 1000);
            // An exact echo of the request confirms the chosen DI.
            if (ptsResponse != null && pts.Length == ptsResponse.Length)
            {
                for (int i = 0; i < ptsResponse.Length; i++)
                {
                    if (pts[i] != ptsResponse[i])
                    {
                        throw new CardException(StatusWord.swPTSError);
                    }
                }
            }
            else
            {
                /*
                * The card answered without PPS1, so it keeps the default
                * DI value of 1.
                */
                if (ptsResponse == null || ptsResponse.Length != 3)
                {
                    throw new CardException(StatusWord.swPTSError);
                }
                // The shorter answer must be PPSS, PPS0 without the PPS1 flag, then a check byte
                // equal to the complement of PPS0.
                if (ptsResponse[0] != (Byte)0xff
                    || ptsResponse[1] != (Byte)(pts[1] & ~0x10)
                    || ptsResponse[2] != (Byte)(~ptsResponse[1] & 0xff))
                {
                    throw new CardException(StatusWord.swPTSError);
                }
                DI = 1;
            }

            // A T0 object is swapped for a T1 when the card confirms protocol 1 in PPS0, which is
            // why the caller must use the returned object.
            if (protocol.T == 0 && (ptsResponse[1] & 1) != 0)
            {
                Protocol new_prot = new T1(protocol.FI, protocol.DI, protocol.N,
                                    protocol.WI, protocol.CWI, protocol.BWI,
                                    protocol.IFSC, (Byte)protocol.CGT);
                new_prot.Reader = protocol.Reader;
                protocol = new_prot; 				// Have to return new object.
            }

            // For example, DI 3 gives 38400, and Initialise then recomputes the timeouts from it.
            protocol.BaudRate = ComputeBaudRate(1, DI);	// updates protocol properties
            protocol.Initialise();
            return protocol;
        }

        public Byte GetT()
        {
            return T;
        }
    }
}
