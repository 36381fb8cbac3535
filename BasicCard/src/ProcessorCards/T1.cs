/*
 * Runs the T=1 block protocol. Commands are cut into I-blocks of at most IFSC bytes with the
 * chaining bit set, and the chained response is collected into a 0x800-byte buffer. Every send
 * goes through SendAndReceive, which leaves the card's reply in InputBuffer and InputLen for
 * ReceiveBlock to check. State shared across calls covers the send and receive sequence bits NS
 * and NR, the copy of the last block for resending, retry counters capped at 3, and the Chaining
 * flag from the last received I-block. Errors are recovered with R-blocks and resends, and S-block
 * IFS and WTX requests are answered.
 */
using System;


namespace BasicCard.ProcessorCards
{
    internal class T1 : Protocol
    {
        /// <summary>
        /// Error codes placed in the low bits of an R-block PCB.
        /// </summary>
        private const Byte EDCError = 0x01;
        private const Byte OtherError = 0x02;

        protected Int32 BWT;
        protected Int32 CWT;
        protected Int32 InputLen;
        protected byte NAD;
        protected byte NR;
        protected byte NS;
        private Boolean Chaining;
        private Boolean IblockSent;
        private byte RblockPCB;
        private int ResendLen;
        private byte SndRetries;
        private byte RcvRetries;
        private int BlockTimeout;
        private int CharacterTimeout;
        private int BlockGuardTime;
        private int CharacterGuardTime;
        private byte[] ResendBuffer = new byte[4];
        /// <summary>
        /// 259 = 3 prologue bytes + up to 255 information bytes + 1 LRC byte.
        /// </summary>
        protected byte[] OutputBuffer = new byte[259];
        protected byte[] InputBuffer = new byte[259];

        public T1(byte FI, byte DI, byte N, byte WI, byte CWI, byte BWI, int IFSC, byte CGT)
            : base(FI, DI, N, WI, CWI, BWI, IFSC, CGT)
        {
            base.T = 1;
            base.T1Supported = true;
            // Starts with both sequence bits at 0 and no I-block sent yet.
            Reset();
        }

        /// <summary>
        /// Uses the current BlockTimeout, so a WTX value set just before applies to this exchange.
        /// </summary>
        void SendAndReceive(int len)
        {
            int BlockTO = BlockTimeout;
            InputLen = Reader.ExchangeT1Blocks(OutputBuffer, len,
                             InputBuffer, BlockTO, CharacterTimeout);
        }

        /// <summary>
        /// The card must answer a chained block with an R-block requesting the next block, which
        /// ReceiveBlock(true) checks.
        /// </summary>
        void SendChainedIblock(byte[] INF, int pos, int len)
        {
            SendIblock(INF, pos, len, true);
            ReceiveBlock(true);
        }

        void SendLastIblock(byte[] INF, int pos, int len)
        {
            SendIblock(INF, pos, len, false);
        }

        /// <summary>
        /// NS toggles for every I-block after the first. For example, a second, unchained 5-byte
        /// block has PCB 0x40, LEN 5, and 9 bytes in total.
        /// </summary>
        void SendIblock(byte[] INF, int pos, int len, bool chained)
        {
            if (len > 255)
            {
                throw new CommsException(StatusWord.swCommandTooLong);

            }
            RcvRetries = SndRetries = 0;

            if (IblockSent)
            {
                NS ^= 1;
            }
            IblockSent = true;

            OutputBuffer[0] = NAD;
            OutputBuffer[1] = (Byte)(NS << 6);
            if (chained)
            {
                OutputBuffer[1] |= 0x20;
            }
            OutputBuffer[2] = (Byte)len;

            Array.Copy(INF, pos, OutputBuffer, 3, len);

            AddLRC(len + 3);

            SendAndReceive(len + 4);
        }

        int ReceiveFirstIblock(byte[] INF, int pos)
        {
            ReceiveBlock(false);

            // Rejects a response that would overflow the caller's buffer.
            if (InputLen > INF.Length - pos)
            {
                throw new GenericCards.CardException(StatusWord.swT1Error);
            }
            Array.Copy(InputBuffer, 0, INF, pos, InputLen);
            return InputLen;
        }

        Int32 ReceiveNextIblock(Byte[] INF, Int32 pos)
        {
            SendChainingResponse();
            ReceiveBlock(false);
            if (InputLen > INF.Length - pos)
            {
                throw new GenericCards.CardException(StatusWord.swT1Error);
            }
            Array.Copy(InputBuffer, 0, INF, pos, InputLen);
            return InputLen;
        }

        void ReceiveBlock(Boolean chaining)
        {
            for (;;) // in fact, while (true)
            {
                // Rounded-up milliseconds from BWT; recomputing here drops any WTX extension once
                // its reply has been handled.
                BlockTimeout = (BWT * 1000 - 1)/BaudRate + 1;
                Byte err = InputBlockError();
                if (err != 0)
                {
                    RequestRetry(err);
                    continue;
                }

                if (IsRetryRequest())
                {
                    SendRetry();
                    continue;
                }

                if (IsSblock())
                {
                    HandleSblockRequest();
                    continue;
                }

                if (chaining)
                {
                    // The acknowledgement must carry the inverted send bit: 0x90 when NS is 0 and
                    // 0x80 when NS is 1.
                    if (InputBuffer[2] == 0 && InputBuffer[1] == (byte)(0x90 ^ NS << 4))
                    {
                        return;
                    }
                    RequestRetry(OtherError);
                    continue;
                }
                else
                {
                    Byte PCB = InputBuffer[1];
                    // Only an I-block whose sequence bit equals NR is accepted, ignoring the
                    // more-data bit. NR then toggles, the prologue is stripped, and Chaining
                    // records whether more blocks follow.
                    if ((PCB & 0xDF) == (NR << 6))
                    {
                        SndRetries = RcvRetries = 0;
                        NR ^= 1;
                        InputLen = InputBuffer[2];
                        Array.Copy(InputBuffer, 3, InputBuffer, 0, InputLen);
                        Chaining = (PCB & 0x20) != 0;
                        return;
                    }
                    RequestRetry(OtherError);
                    continue;
                }
            }
        }

        void SendChainingResponse()
        {
            // R-block acknowledging a chained block; the L field is sent as well.
            OutputBuffer[0] = NAD;
            // Requests the next block by sending the expected receive sequence bit NR in bit 4.
            OutputBuffer[1] = (byte)(0x80 | NR << 4);
            OutputBuffer[2] = 0;

            AddLRC(3);
            SendAndReceive(4);
        }

        Byte InputBlockError()
        {
            // LEN + 4 must equal the received length, and the NAD byte must be our NAD with its
            // nibbles swapped.
            if (InputLen < 4 || InputLen != (byte)(InputBuffer[2] + 4))
                return OtherError;
            if (InputBuffer[0] != (byte)(NAD << 4 | (NAD & 0xFF) >> 4))
                return OtherError;
            Byte sum = 0x00;
            // XOR over every byte, including the trailing LRC, is zero for an intact block.
            for (int i = 0; i < InputLen; i++)
                sum ^= InputBuffer[i];
            if (sum == 0)
                return 0;

            return EDCError;
        }

        Boolean IsRetryRequest()
        {
            if (InputBuffer[2] != 0)
                return false;
            Byte PCB = InputBuffer[1];
            // An R-block whose sequence bit equals our NS and whose error bits are 1 or 2 asks us
            // to resend the last block.
            if ((PCB & 0xF0) != 0x80 + (NS << 4))
                return false;
            PCB &= 0x0F;
            return PCB == 1 || PCB == 2;
        }

        Boolean IsSblock()
        {
            return (InputBuffer[1] & 0xF0) == 0xC0;
        }

        void RequestRetry(Byte err)
        {
            // Lets the line go quiet before replying to a damaged or unexpected block.
            Reader.WaitForSilence(2 * CharacterTimeout);

            // If the last block sent was an S-block, it is resent instead of answered with an
            // R-block.
            if ((ResendBuffer[1] & 0xF0) == 0xC0)
            {
                SendRetry();
                return;
            }

            if (RcvRetries == 3)
            {
                throw new GenericCards.CardException(StatusWord.swT1Error);
            }

            ++RcvRetries;

            OutputBuffer[0] = NAD;
            // A previous R-block PCB, when remembered, is repeated unchanged; otherwise a new one
            // carries NR and the error code.
            if (RblockPCB != 0)
                OutputBuffer[1] = RblockPCB;
            else
                OutputBuffer[1] = (byte)(0x80 + (NR << 4) + err);

            OutputBuffer[2] = 0;

            // The retry flag keeps the copy of the block being recovered unless the stored block
            // is an R-block 0x82.
            AddLRC(3, true);

            SendAndReceive(4);
        }

        void SendRetry()
        {
            if (SndRetries == 3)
            {
                throw new GenericCards.CardException(StatusWord.swT1Error);
            }

            Array.Copy(ResendBuffer, 0, OutputBuffer, 0, 4);
            ++SndRetries;
            SendAndReceive(ResendLen);
        }

        void HandleSblockRequest()
        {
            Byte PCB = InputBuffer[1];
            int len = (int)InputBuffer[2];

            switch (PCB)
            {
                // IFS request: the single byte becomes the new IFSC, which limits later command
                // chunks.
                case (byte)0xc1:
                    if (len != 1)
                    {
                        RequestRetry(OtherError);
                        return;
                    }

                    IFSC = InputBuffer[3] & 255;
                    break;
                // WTX multiplies the block waiting time. For example, BWT 15371 × 2 × 1000 / 9600,
                // rounded up, gives a timeout of 3203.
                case (byte)0xc3:
                    if (len != 1)
                    {
                        RequestRetry(OtherError);
                        return;
                    }

                    long wtx = (long)BWT * InputBuffer[3] * 1000;
                    BlockTimeout = (int)((wtx - 1) / BaudRate + 1);
                    break;
                default:
                    RequestRetry(OtherError);
                    return;
            }

            // A response is formed by adding 0x20 to the request PCB and echoing the single byte.
            RcvRetries = SndRetries = 0;

            OutputBuffer[0] = NAD;
            OutputBuffer[1] = (byte)(PCB + 0x20);
            OutputBuffer[2] = (byte)(len);
            OutputBuffer[3] = InputBuffer[3];
            AddLRC(len + 3);

            SendAndReceive(len + 4);
        }

        void AddLRC(int len)
        {
            AddLRC(len, false);
        }

        /// <summary>
        /// The LRC is the XOR of the first len bytes, written right after them. RblockPCB keeps the
        /// PCB only when its top three bits are 100, that is, for an R-block.
        /// </summary>
        void AddLRC(int len, Boolean RetryRequest)
        {
            Byte sum = 0x00;
            for (int i = 0; i < len; i++)
                sum ^= OutputBuffer[i];
            OutputBuffer[len++] = sum;
            if (!RetryRequest || ResendBuffer[1] == 0x82)
            {
                Array.Copy(OutputBuffer, 0, ResendBuffer, 0, 4);
                ResendLen = len;
            }
            RblockPCB = OutputBuffer[1];
            if ((RblockPCB & 0xE0) != 0x80)
            {
                RblockPCB = 0;
            }
        }

        public override byte[] DoCommandAndResponse(byte[] apdu)
        {
            /*
            * Send the APDU in chunks if it's larger than the
            * card's IFS setting.
            */
            int pos = 0;
            int n = apdu.Length;
            while (n > IFSC)
            {
                // For example, IFSC 32 and a 70-byte APDU give chained blocks of 32 and 32 bytes,
                // then a last block of 6 bytes.
                SendChainedIblock(apdu, pos, IFSC);
                pos += IFSC;
                n -= IFSC;
            }
            SendLastIblock(apdu, pos, n);

            /*
            * Receive the APDU response in chunks if necessary.
            */
            Byte[] INF = new Byte[0x800];
            int len = 0;
            pos = 0;
            len = ReceiveFirstIblock(INF, pos);
            pos += len;
            // Chaining is set by each received I-block, so the loop ends with the first block
            // whose more-data bit is clear.
            while (Chaining)
            {
                len = ReceiveNextIblock(INF, pos);
                pos += len;
            }
            Byte[] resp = new Byte[pos];
            Array.Copy(INF, 0, resp, 0, pos);
            return resp;
        }

        protected override void Initialise()
        {
            // With BaudRate 9600 and BWI 4, BWT = 11 + 153600/10 = 15371, and BlockTimeout =
            // ceil(15371000/9600) = 1602. With CWI 13, CWT = 8203 and CharacterTimeout = 855.
            BWT = 11 + (BaudRate << BWI) / 10;
            CWT = 11 + (1 << CWI);
            BlockTimeout = (BWT * 1000 - 1) / 9600 + 1;
            CharacterTimeout = (CWT * 1000 - 1) / 9600 + 1;
            CharacterGuardTime = (CGT * 1000 - 1) / BaudRate + 1;
            BlockGuardTime = (22000 - 1) / BaudRate + 1;
        }

        protected void Reset()
        {
            // Clears sequence bits, retry counters and the remembered R-block state.
            NS = NR = RcvRetries = SndRetries = 0;
            IblockSent = false;
            NAD = 0;
            RblockPCB = 0;
            ResendLen = 0;
        }
    }
}
