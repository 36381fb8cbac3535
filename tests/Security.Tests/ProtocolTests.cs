using System;
using System.Collections.Generic;
using System.Linq;
using BasicCard.ProcessorCards;
using Xunit;

namespace Security.Tests
{
    // Card side of the reader's protocol interface: answers ECHO (C0 14, each byte plus P1).
    class FakeCardLine : ICardReaderProtocolInterface
    {
        public int BadLrcReplies, RetryRequests, CardNS;
        byte[] lastReply;
        public List<byte[]> T0Calls = new List<byte[]>();

        static byte[] Echo(byte[] apdu)
        {
            byte[] r = new byte[apdu[4] + 2];
            for (int i = 0; i < apdu[4]; i++) r[i] = (byte)(apdu[5 + i] + apdu[2]);
            r[r.Length - 2] = 0x90;
            return r;
        }

        public int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, int bt, int ct)
        {
            if ((outval[1] & 0xC0) == 0x80) RetryRequests++;          // R-block: send again
            else
            {
                byte[] inf = Echo(new ArraySegment<byte>(outval, 3, outval[2]).ToArray());
                lastReply = new byte[inf.Length + 4];
                lastReply[1] = (byte)(CardNS << 6);
                CardNS ^= 1;
                lastReply[2] = (byte)inf.Length;
                inf.CopyTo(lastReply, 3);
                for (int i = 0; i < lastReply.Length - 1; i++) lastReply[lastReply.Length - 1] ^= lastReply[i];
            }
            lastReply.CopyTo(inval, 0);
            if (BadLrcReplies > 0) { BadLrcReplies--; inval[lastReply.Length - 1] ^= 0xFF; }
            return lastReply.Length;
        }

        public byte[] ExchangeT0Incomming(byte[] outval, int timeout)
        {
            T0Calls.Add(outval);
            return new byte[] { 0x61, outval[4] };                    // data waits for GET RESPONSE
        }

        public byte[] ExchangeT0Outgoing(byte[] outval, int timeout)
        {
            T0Calls.Add(outval);
            byte[] cmd = T0Calls[0];
            return Echo(cmd);
        }

        public byte[] ExchangeT0Type1(byte[] outval, int timeout) { throw new NotSupportedException(); }
        public byte[] ExchangeRawBlocks(byte[] outval, int bt, int ct) { throw new NotSupportedException(); }
        public byte[] PtsRequest(byte[] outval, int bt, int ct) { throw new NotSupportedException(); }
        public void GenerateParityError() { }
        public void WaitForSilence(int timeout) { }
    }

    public class ProtocolTests
    {
        static readonly byte[] Atr = { 0x3B, 0x8A, 0x80, 0x01, 0x42, 0x61, 0x73, 0x69, 0x63, 0x43, 0x61, 0x72, 0x64, 0x21, 0x44 };
        static readonly byte[] EchoApdu = { 0xC0, 0x14, 0x01, 0x00, 0x02, 0x10, 0x20, 0x02 };

        [Fact]
        public void AtrParsingGivesProtocolAndHistory()
        {
            ProcessorCardAtr atr = new ProcessorCardAtr(Atr);
            Assert.Equal("BasicCard!", System.Text.Encoding.ASCII.GetString(atr.HistoricalBytes));
            Protocol p = Protocol.ProcessAtr(Atr, 255, true, new FakeCardLine());
            Assert.Equal(0, p.GetT());
            Assert.True(p.SupportsT1);
            Assert.Equal(1, Protocol.ProcessAtr(Atr, 1, true, new FakeCardLine()).GetT());
        }

        [Fact]
        public void T1ExchangeFramesBlocksAndRetriesOnBadLrc()
        {
            FakeCardLine line = new FakeCardLine();
            Protocol t1 = Protocol.ProcessAtr(Atr, 1, true, line);
            Assert.Equal(new byte[] { 0x11, 0x21, 0x90, 0x00 }, t1.DoCommandAndResponse(EchoApdu));
            line.BadLrcReplies = 1;
            Assert.Equal(new byte[] { 0x11, 0x21, 0x90, 0x00 }, t1.DoCommandAndResponse(EchoApdu));
            Assert.Equal(1, line.RetryRequests);
            Assert.Equal(0, line.CardNS);
        }

        [Fact]
        public void T0ExchangeFetchesDataWithGetResponse()
        {
            FakeCardLine line = new FakeCardLine();
            Protocol t0 = Protocol.ProcessAtr(Atr, 0, true, line);
            Assert.Equal(new byte[] { 0x11, 0x21, 0x90, 0x00 }, t0.DoCommandAndResponse(EchoApdu));
            Assert.Equal(2, line.T0Calls.Count);
            Assert.Equal(0xC0, line.T0Calls[1][1]);                   // GET RESPONSE
            Assert.Throws<BasicCard.CommsException>(() => t0.DoCommandAndResponse(new byte[] { 0xFF, 0x14, 0, 0 }));
        }
    }
}
