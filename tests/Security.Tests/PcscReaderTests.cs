using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;
using Xunit;

namespace Security.Tests
{
    // Needs pcscd with vsmartcard-vpcd and stubs/basiccard_vicc.py running (.ci/run starts them).
    [Collection("card")]
    public class PcscReaderTests
    {
        internal static ICardReader StandInReader()
        {
            CardReaderManager.LoadCardReaderFactory("BasicCard.Terminals.Pcsc.PcscReaderFactory");
            for (int i = 0; i < 50; i++, System.Threading.Thread.Sleep(200))   // the card may still be on its way
                foreach (ICardReader r in CardReaderManager.Readers)
                    if (r.Name.StartsWith("Virtual PCD") && r.Status.CardInReader) return r;
            return null;
        }

        [Fact]
        public void FindsReaderSeesCardAndExchangesApdu()
        {
            ICardReader reader = StandInReader();
            Assert.NotNull(reader);
            Assert.NotNull(new BasicCard.Terminals.Pcsc.PcscReaderFactory()[reader.Name]);   // by name, before its Readers
            using (IProcessorCardConnection conn = (IProcessorCardConnection)reader.Connect(false))
            {
                Assert.Equal("3B8A80014261736963436172642144", BasicCard.Tools.HexString(conn.Atr.GetBytes()).Replace(" ", ""));
                ResponseApdu rsp = conn.DoCommandAndResponse(new CommandApdu(new byte[] { 0xC0, 0x14, 0x01, 0x00, 0x02, 0x10, 0x20, 0x02 }));
                Assert.Equal(0x9000, rsp.SW1SW2);
                Assert.Equal(new byte[] { 0x11, 0x21 }, rsp.Data);
            }
        }
    }
}
