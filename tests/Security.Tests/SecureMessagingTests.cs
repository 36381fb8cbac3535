/*
 * Runs secure-messaging and key-authentication checks against the card on both the serial and the
 * PC/SC reader. OnBothReaders gives each test a fresh ExampleService bound to one connection per
 * reader and resets the card afterwards, so each test body runs twice. CommandsRunEncrypted starts
 * a session in one of four ways, sends an echo and file-system commands through it, and then ends
 * it. The other tests check that a too-short key, a wrong key or a key number the card lacks ends
 * in a CommsException, and for the short and wrong keys also check the expected status word.
 */
using System;
using BasicCard;
using BasicCard.BasicCards;
using BasicCard.BasicCards.Components;
using BasicCard.BasicCards.FileSys;
using BasicCard.Terminals;
using Example;
using Xunit;

namespace Security.Tests
{
    // Secure messaging and key authentication with the stand-in card, through the serial reader
    // (T=0) and PC/SC, with the example's service.
    [Collection("card")]
    public class SecureMessagingTests
    {
        // key 1 and the customer key of stubs/basiccard_vicc.py
        static readonly byte[] Key1 = Tools.HexBytes("01 23 45 67 89 AB CD EF FE DC BA 98 76 54 32 10 0F 1E 2D 3C 4B 5A 69 78 87 96 A5 B4 C3 D2 E1 F0");
        static readonly byte[] CustomerKey = Tools.HexBytes("2B 7E 15 16 28 AE D2 A6 AB F7 15 88 09 CF 4F 3C 76 2E 71 60 F3 8B 4D A5 6A 78 4D 90 45 19 0C FE");

        /// <summary>
        /// Builds both readers before connecting to either. For each reader it opens a connection,
        /// binds a new ExampleService to it and runs the test body. The reset runs even when the
        /// body throws, so a failed assertion leaves no session open for the next test.
        /// </summary>
        static void OnBothReaders(Action<ExampleService> run)
        {
            foreach (ICardReader reader in new[] { SerialReaderTests.StandInReader(), PcscReaderTests.StandInReader() })
                using (ICardConnection conn = reader.Connect(false))
                {
                    ExampleService service = new ExampleService();
                    service.Init(conn);
                    try { run(service); }
                    finally { conn.Reset(); }                                  // the card ends a session left open
                }
        }

        [Theory]
        [InlineData("plain", CryptAlgo.Des)]                                   // DES enhanced
        [InlineData("plain", CryptAlgo.TripleDes)]                             // 3DES enhanced
        [InlineData("plain", CryptAlgo.DesCrc)]                               // a CRC form keeps its framing on a plain start
        [InlineData("pro", CryptAlgo.TripleDesEde3Crc)]                        // professional CRC form
        [InlineData("pro", CryptAlgo.Aes256)]                                  // AES CBC
        [InlineData("pro", CryptAlgo.Auto)]                                    // the card names the algorithm
        [InlineData("pro", CryptAlgo.EaxAes128)]
        [InlineData("pro", CryptAlgo.OmacAes192)]
        [InlineData("component", CryptAlgo.Aes128)]                            // multi-application by key component
        [InlineData("component", CryptAlgo.EaxAes256)]
        [InlineData("kdp", CryptAlgo.TripleDesEde2Crc)]                        // with a terminal KDP
        [InlineData("kdp", CryptAlgo.OmacAes128)]
        public void CommandsRunEncrypted(string form, CryptAlgo algorithm)
        {
            // The form picks how the session starts. "plain" and "pro" use key number 1, and "kdp"
            // loads the customer key and starts from it. Any other form, here "component", first
            // creates a key component on the card named after the algorithm, such as "\SMAes128",
            // then starts with that name and Key1.
            OnBothReaders(service =>
            {
                BasicCardComponentManager manager = new BasicCardComponentManager(service);
                // -1 marks that no component was created, so the final delete runs only for the
                // component form.
                int cid = -1;
                service.LoadKey(1, Key1);
                if (form == "plain") service.StartEncryption(1, algorithm);
                else if (form == "pro") service.StartProEncryption(1, algorithm);
                else if (form == "kdp")
                {
                    service.LoadCustomerKey(CustomerKey);
                    service.StartKdpEncryption(algorithm, new byte[32]);
                }
                else
                {
                    cid = manager.CreateComponent(ComponentType.Key, new BasicCardString("\\SM" + algorithm), new byte[0], Key1);
                    service.StartEncryption("\\SM" + algorithm, Key1, algorithm);
                }
                // The 44-character text is longer than one 8-byte DES or 16-byte AES block, so the
                // encrypted echo spans several blocks whatever the algorithm.
                Assert.Equal("encrypted echo of a text longer than a block", service.Echo("encrypted echo of a text longer than a block").ToString());
                // File commands are also sent inside the session. The root must list exactly the
                // one new directory, and the directory is removed before EndEncryption, so
                // creating, listing and removing all travel encrypted.
                BasicCardFileIO io = new BasicCardFileIO(service);
                io.MakeDirectory("\\SM");
                Assert.Equal(new[] { "SM" }, new BasicCardDirectory("\\", null, io).ListNames());
                io.RemoveDirectory("\\SM");
                // After the session ends a plain echo must still work, which shows the card has
                // left secure messaging.
                service.EndEncryption();
                Assert.Equal("plain again", service.Echo("plain again").ToString());
                if (cid >= 0) manager.DeleteComponent(cid);
            });
        }

        [Fact]
        public void WrongOrShortKeysFail()
        {
            OnBothReaders(service =>
            {
                // An 8-byte key is shorter than the 16 bytes AES-128 needs, so the start itself is
                // refused with swKeyTooShort.
                service.LoadKey(1, new byte[8]);
                CommsException e = Assert.ThrowsAny<CommsException>(() => service.StartProEncryption(1, CryptAlgo.Aes128));
                Assert.Equal(StatusWord.swKeyTooShort, e.SW1SW2);
                // The clone keeps the shared Key1 intact. Flipping one bit of the first byte gives
                // a key that no longer matches the card's key 1.
                byte[] wrong = (byte[])Key1.Clone();
                wrong[0] ^= 0x10;
                service.LoadKey(1, wrong);
                service.StartProEncryption(1, CryptAlgo.TripleDesEde2Crc);      // the card finds the CRC wrong
                // The start itself is accepted. The mismatch shows only on the first encrypted
                // command, whose CRC the card cannot verify.
                e = Assert.ThrowsAny<CommsException>(() => service.Echo("x"));
                Assert.Equal(StatusWord.swBadCommandCRC, e.SW1SW2);
            });
        }

        /// <summary>
        /// Subclass that makes AutoEncryption callable from the test, passing the given key number
        /// together with the name "\NONE".
        /// </summary>
        class AutoStartService : ExampleService
        {
            public void Start(int key) { AutoEncryption(key, "\\NONE"); }
        }

        [Fact]
        public void AutomaticStartPassesOnTheCardsRefusal()
        {
            // Only the PC/SC reader is used here, and unlike OnBothReaders the connection is not
            // reset afterwards.
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                AutoStartService service = new AutoStartService();
                service.Init(conn);
                service.LoadKey(9, Key1);                                       // a key number the card lacks
                // The card's refusal reaches the caller as a CommsException, or any subtype of it,
                // rather than being swallowed by the automatic start.
                Assert.ThrowsAny<CommsException>(() => service.Start(9));
            }
        }

        // INTERNAL AUTHENTICATE: the library checks the card's answer; EXTERNAL: the card checks the terminal's.
        [Fact]
        public void KeyAuthenticationBothWays()
        {
            OnBothReaders(service =>
            {
                BasicCardComponentManager manager = new BasicCardComponentManager(service);
                byte[] key = Tools.HexBytes("00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF");
                // The same 16 bytes become the key component on the card and the terminal's key
                // under the same name. Card and terminal authentication therefore both succeed,
                // each with a different algorithm.
                int cid = manager.CreateComponent(ComponentType.Key, new BasicCardString("\\AUTH"), new byte[0], key);
                service.LoadKey("\\AUTH", key);
                service.AuthenticateCard("\\AUTH", CryptAlgo.TripleDes);
                service.AuthenticateTerminal("\\AUTH", CryptAlgo.OmacAes128);
                // Changing the local array after the component was created leaves the card's key
                // unchanged, so both directions now fail with swBadAuthenticate for the algorithms
                // tried here.
                key[0] ^= 0x10;
                service.LoadKey("\\AUTH", key);
                CommsException e = Assert.ThrowsAny<CommsException>(() => service.AuthenticateCard("\\AUTH", CryptAlgo.OmacAes128));
                Assert.Equal(StatusWord.swBadAuthenticate, e.SW1SW2);
                e = Assert.ThrowsAny<CommsException>(() => service.AuthenticateTerminal("\\AUTH", CryptAlgo.Des));
                Assert.Equal(StatusWord.swBadAuthenticate, e.SW1SW2);
                manager.DeleteComponent(cid);
            });
        }
    }
}
