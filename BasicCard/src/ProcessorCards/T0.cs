/*
 * Sends command APDUs over T=0 through the reader's three T0 exchange calls, choosing the call by
 * command length. It follows up 61xx statuses with GET RESPONSE (INS C0) and 6Cxx statuses with a
 * resend of the header using the corrected length. Initialise sets WorkWaitingTime from WI, and
 * every exchange uses it as the character timeout.
 */
using System;

namespace BasicCard.ProcessorCards
{
    internal class T0 : Protocol
    {
        private int WorkWaitingTime;

        public T0(byte FI, byte DI, byte N, byte WI, byte CWI, byte BWI, Int32 IFSC, byte CGT)
            : base(FI, DI, N, WI, CWI, BWI, IFSC, CGT)
        {
            base.T = 0;
            base.T1Supported = false;
        }

        public override byte[] DoCommandAndResponse(byte[] APDU)
        {
            int APDULen = APDU.Length;
            // Also rejected are INS values whose high nibble is 6 or 9.
            if (APDU[0] == 0xff) // CLA ff is reserved
            {
                throw new Terminals.CardReaderException(StatusWord.swReservedCLA);
            }
            if ((APDU[1] & 0xf0) == 0x60 || (APDU[1] & 0xf0) == 0x90)
            {
                throw new Terminals.CardReaderException(StatusWord.swReservedINS);
            }

            int CharacterTimeout = WorkWaitingTime;

            // Four bytes means a bare header with no data and no response expected.
            if (APDULen == 4)
            {
                return Reader.ExchangeT0Type1(APDU, CharacterTimeout);
            }

            // much more tricky
            int Lc = 0;
            Boolean FakeAPDU = false;
            Byte[] APDU4 = new Byte[4];

            // Five bytes: P3 is the expected response length Le, and the header is kept in APDU4
            // for a possible 6C resend.
            if (APDULen == 5)
            {
                FakeAPDU = true;
                Array.Copy(APDU, 0, APDU4, 0, 4);
                Lc = APDU[4] & 0xff;
            }
            else if (APDULen >= 6 && APDULen == (APDU[4] & 0xff) + 6)
            {
                // The length is P3 + 6, so the last byte is Le and the command is sent as incoming
                // data.
                Lc = APDU[(APDULen -= 1)] & 0xff;
                byte[] svw = Reader.ExchangeT0Incomming(APDU, CharacterTimeout);

                if (svw.Length != 2)
                {
                    throw new GenericCards.CardException(StatusWord.swT0Error);
                }

                int sw0 = (int)(svw[0] & 0xff) << 8;
                sw0 += (int)(svw[1] & 0xff);


                if (sw0 == 0x9000)
                {
                    FakeAPDU = true;
                    Array.Copy(APDU, 0, APDU4, 0, 4);
                    APDU[4] = (Byte)Lc;
                }
                else
                {
                    if (svw[0] != (byte)0x61)
                    {
                        throw new GenericCards.CardException((StatusWord)sw0);
                    }

                    // Le of 0 is treated as 255 here. For example, status 61 10 then asks GET
                    // RESPONSE for 0x10 bytes.
                    if (Lc == 0)
                    {
                        Lc = 0xff;

                    }

                    APDU[4] = (byte)((svw[1] & 0xff) > Lc ? Lc : svw[1]);
                }

                // A zero length means nothing to fetch, so the two status bytes are returned as
                // they came.
                if (APDU[4] == 0)
                {
                    return svw;
                }
                APDU[0] = (byte)0x00;
                APDU[1] = (byte)0xC0;
                APDU[2] = APDU[3] = 0;
                APDULen = 5;
            }


            // Reached only when the length matched none of the shapes above; the reply is then
            // taken as a bare status word.
            if (APDULen >= 6)
            {
                APDU = Reader.ExchangeT0Incomming(APDU, CharacterTimeout);
                APDULen = 2;
            }
            else
            {
                APDU = Reader.ExchangeT0Outgoing(APDU, CharacterTimeout);
                APDULen = APDU.Length;
            }

            if (FakeAPDU && APDULen == 2)
            {
                // Widened to five bytes so a header and P3 can be written in place.
                if (APDU.Length < 5)
                {
                    Byte []array5 = new byte[5];
                    Array.Copy(APDU, 0, array5, 0, APDU.Length);
                    APDU = array5;
                }

                // 6C xx: the original header is resent with P3 set to xx.
                if (APDU[0] == (byte)0x6c)
                {
                    APDU[4] = APDU[1];
                    Array.Copy(APDU4, 0, APDU, 0, 4);
                    APDU = Reader.ExchangeT0Outgoing(APDU, CharacterTimeout);
                    APDULen = APDU.Length;
                }
                else if (APDU[0] == 0x61)
                {
                    if (Lc == 0)
                    {
                        Lc = 0xff;
                    }
                    
                     
                     // 61 xx: fetch the smaller of xx and Lc, with xx of 0 meaning Lc.
                     byte tmp = (byte)((APDU[1] & 0xff) == 0 || (APDU[1] & 0xff) > Lc ? Lc : APDU[1]);

                    // store apdu in tmparray
                    Byte[] tmparray = APDU;

                    if (APDU.Length < 5)
                    {
                        APDU = new Byte[5];
                    }
                   
                    APDU[4] = tmp;

                    if (APDU[4] == 0)
                    {
                        return tmparray;
                    }

                    // GET RESPONSE
                    APDU[0] = (byte)0x00;
                    APDU[1] = (byte)0xC0;
                    APDU[2] = APDU[3] = 0;

                    APDU = Reader.ExchangeT0Outgoing(APDU, CharacterTimeout);
                    APDULen = APDU.Length;
                }

            }

            Byte[] res = new Byte[APDULen];

            Array.Copy(APDU, 0, res, 0, APDULen);
            return res;
            
        }

        protected override void Initialise()
        {
            // With the default WI of 10, the timeout is 1000.
            WorkWaitingTime = 100 * WI;
        }
    }
}
