/*
 * Runs a virtual reader on COM201 and port 35990, then loads the virtual-reader factory and looks
 * the reader up by name. It waits for the card and opens a T=1 connection. It checks the ATR and
 * exclusive use, then checks that a short APDU and a long chained one both return 9000 with each
 * data byte raised by P1.
 */
using System.Linq;
using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;
using Stubs;
using Xunit;

namespace Security.Tests
{
    // The simulator (stubs/VirtualReaderSimulator.cs) serves COM201; the stand-in card
    // started by stubs/start-hosts.sh connects to it on port 35990.
    [Collection("card")]
    public class VirtualReaderTests
    {
        [Fact]
        public void FindsReaderSeesCardAndExchangesApdu()
        {
            // The simulator must run before the reader is looked up, because the reader name
            // points at its COM201 port.
            using (new VirtualReaderSimulator(201, 35990))
            {
                CardReaderManager.LoadCardReaderFactory("BasicCard.Terminals.VirtRdr.VirtualReaderFactory");
                ICardReader reader = CardReaderManager.GetReader("DebugPN:COM201");
                Assert.NotNull(reader);
                // Polls up to 100 times at 100 ms, about ten seconds, for the card to connect.
                for (int i = 0; i < 100 && !reader.Status.CardInReader; i++) System.Threading.Thread.Sleep(100);
                Assert.True(reader.Status.CardInReader);
                using (IProcessorCardConnection conn = (IProcessorCardConnection)reader.Connect(false))
                {
                    Assert.Equal("BasicCard!", System.Text.Encoding.ASCII.GetString(((ProcessorCardAtr)conn.Atr).HistoricalBytes));
                    Assert.Equal(1, conn.Protocol);
                    Assert.False(reader.Status.CardAvailableExclusive);   // held by this connection
                    // Case 4 APDU: CLA C0, INS 14, P1 1, Lc 2, data 10 20, Le 2; adding P1 gives
                    // 11 21.
                    ResponseApdu rsp = conn.DoCommandAndResponse(new CommandApdu(new byte[] { 0xC0, 0x14, 0x01, 0x00, 0x02, 0x10, 0x20, 0x02 }));
                    Assert.Equal(0x9000, rsp.SW1SW2);
                    Assert.Equal(new byte[] { 0x11, 0x21 }, rsp.Data);
                    // longer than IFSC and IFSD (32): the command and the answer go in chained blocks
                    byte[] longCmd = new byte[6 + 40];
                    // Header with Lc 40, data at offsets 5 to 44, and Le 40 at offset 45, 46 bytes
                    // in all.
                    new byte[] { 0xC0, 0x14, 0x02, 0x00, 40 }.CopyTo(longCmd, 0);
                    for (int i = 0; i < 40; i++) longCmd[5 + i] = (byte)i;
                    longCmd[45] = 40;
                    // Repeated so that a second chained exchange on the same connection must also
                    // succeed.
                    for (int n = 0; n < 2; n++)
                    {
                        rsp = conn.DoCommandAndResponse(new CommandApdu(longCmd));
                        Assert.Equal(0x9000, rsp.SW1SW2);
                        // With P1 2, data bytes 0 to 39 come back as 2 to 41.
                        Assert.Equal(Enumerable.Range(2, 40).Select(i => (byte)i), rsp.Data);
                    }
                }
                // Once the connection is disposed, the card is available for exclusive use again.
                Assert.True(reader.Status.CardAvailableExclusive);
            }
        }
    }
}
