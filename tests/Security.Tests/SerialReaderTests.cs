/*
 * Checks the serial reader path. StandInReader configures and fetches the reader on COM42, which
 * SecureMessagingTests also uses, and the test exchanges two T=0 APDUs and checks that the card is
 * held only while a connection is open.
 */
using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;
using Xunit;

namespace Security.Tests
{
    // The stand-in reader stubs/cybermouse_device.py serves COM42 (/dev/ttyS41).
    [Collection("card")]
    public class SerialReaderTests
    {
        /// <summary>
        /// Writes the reader class and port into the process-wide library properties, then loads
        /// the serial factory and asks it for the reader named after that port. Every call repeats
        /// the same settings.
        /// </summary>
        internal static ICardReader StandInReader()
        {
            BasicCard.Properties.Instance.SetProperty("SerialReaders", "BasicCard.Terminals.Serial.CyberMouse");
            BasicCard.Properties.Instance.SetProperty("SerialPort", "42");
            CardReaderManager.LoadCardReaderFactory("BasicCard.Terminals.Serial.SerialReaderFactory");
            return CardReaderManager.GetReader("BasicCard.Terminals.Serial.SerialReaderFactory", "COM42");
        }

        [Fact]
        public void FindsReaderSeesCardAndExchangesApdu()
        {
            ICardReader reader = StandInReader();
            Assert.NotNull(reader);
            Assert.Equal("CyberMouse StandIn   ", reader.TypeID);
            Assert.True(reader.Status.CardInReader);
            using (IProcessorCardConnection conn = (IProcessorCardConnection)reader.Connect(false))
            {
                Assert.Equal(0, conn.Protocol);
                Assert.False(reader.Status.CardAvailableExclusive);   // held by this connection
                // With P1 = 1, each data byte comes back one higher: 0x10 becomes 0x11 and 0x20
                // becomes 0x21.
                ResponseApdu rsp = conn.DoCommandAndResponse(new CommandApdu(new byte[] { 0xC0, 0x14, 0x01, 0x00, 0x02, 0x10, 0x20, 0x02 }));
                Assert.Equal(0x9000, rsp.SW1SW2);
                Assert.Equal(new byte[] { 0x11, 0x21 }, rsp.Data);
                rsp = conn.DoCommandAndResponse(new CommandApdu(new byte[] { 0xC0, 0x0E, 0x00, 0x00, 0x00 }));
                Assert.Equal("STANDIN", System.Text.Encoding.ASCII.GetString(rsp.Data));
            }
            Assert.True(reader.Status.CardAvailableExclusive);
        }
    }
}
